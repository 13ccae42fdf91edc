using System;
using System.IO;
using PstViewer.Application;
using PstViewer.Infrastructure.Pst;
using PstViewer.Infrastructure.Reporting;
using PstViewer.Infrastructure.Storage;

namespace PstViewer.Tests
{
    /// <summary>
    /// CaseWorkspaceService composed as App composes it, in a temporary folder; the PST reader is
    /// the worker beside the tests unless a test hands in another.
    /// </summary>
    public abstract class WorkspaceTestBase : IDisposable
    {
        protected readonly string _root = Path.Combine(Path.GetTempPath(), "pstviewer-test-" + Guid.NewGuid().ToString("N"));
        protected readonly SerilogDiagnosticLogger _logger;
        protected readonly CaseWorkspaceService _service;

        protected WorkspaceTestBase(IMailStoreReader reader = null)
        {
            _logger = new SerilogDiagnosticLogger(Path.Combine(_root, "logs"));
            reader = reader ?? new WorkerPstReader(_logger, AppContext.BaseDirectory);
            _service = new CaseWorkspaceService(new CaseFileStore(), new SqliteCaseRepositoryFactory(_logger), reader, new CaseReportService(), _logger, new PstSplitService(reader, _logger), new ComprehensiveExportService());
        }

        public void Dispose()
        {
            _service.Dispose();
            _logger.Dispose();
            Directory.Delete(_root, true);
        }
    }
}
