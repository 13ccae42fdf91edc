using System;
using System.IO;
using PstViewer.Application;
using Serilog;
using Serilog.Core;

namespace PstViewer.Infrastructure.Storage
{
    /// <summary>
    /// Rolling daily log files under the local application data folder; each entry carries its
    /// event code, operation, correlation id and case id (the open case's when none is passed).
    /// </summary>
    public sealed class SerilogDiagnosticLogger : IDiagnosticLogger, ICaseDiagnosticLogContext, IStartupDiagnosticLogMaintenance, IDiagnosticLogLocation, IDisposable
    {
        private const string Template = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {EventCode} {Operation} case={CaseId} correlation={CorrelationId} {Details}{NewLine}{Exception}";
        private readonly Logger _logger;
        private readonly object _startupGate = new object();
        private string _caseId;

        public SerilogDiagnosticLogger(string logFolder = null)
        {
            DiagnosticLogFolder = logFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelnoTo", "PstViewer", "Logs");
            Directory.CreateDirectory(DiagnosticLogFolder);
            _logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.File(Path.Combine(DiagnosticLogFolder, "pstviewer-.log"), outputTemplate: Template, rollingInterval: RollingInterval.Day, retainedFileCountLimit: 31, shared: true)
                .CreateLogger();
        }

        public string DiagnosticLogFolder { get; }

        private string StartupDiagnosticsPath { get { return Path.Combine(DiagnosticLogFolder, "startup-diagnostics.log"); } }

        public void SetCase(string caseRoot, string caseId) { _caseId = caseId; }

        public void ClearCase() { _caseId = null; }

        public void Info(string eventCode, string operation, string details, string correlationId = null, string caseId = null)
        {
            Write(eventCode, operation, correlationId, caseId).Information("{Details}", details);
        }

        public void Warning(string eventCode, string operation, string details, string correlationId = null, string caseId = null)
        {
            Write(eventCode, operation, correlationId, caseId).Warning("{Details}", details);
        }

        public void Error(string eventCode, string operation, Exception exception, string correlationId = null, string caseId = null)
        {
            Write(eventCode, operation, correlationId, caseId).Error(exception, "{Details}", exception?.Message);
        }

        public void RecordProcessingFailure(string eventCode, string operation, Exception exception, string correlationId = null, string caseId = null)
        {
            Error(eventCode, operation, exception, correlationId, caseId);
            lock (_startupGate)
                File.AppendAllText(StartupDiagnosticsPath, DateTime.UtcNow.ToString("o") + " " + eventCode + " " + operation + " case=" + (caseId ?? _caseId) + " correlation=" + correlationId + Environment.NewLine + exception + Environment.NewLine);
        }

        public void ClearStartupDiagnostics()
        {
            lock (_startupGate)
                if (File.Exists(StartupDiagnosticsPath)) File.Delete(StartupDiagnosticsPath);
        }

        public void Dispose() { _logger.Dispose(); }

        private ILogger Write(string eventCode, string operation, string correlationId, string caseId)
        {
            return _logger.ForContext("EventCode", eventCode).ForContext("Operation", operation).ForContext("CorrelationId", correlationId).ForContext("CaseId", caseId ?? _caseId);
        }
    }
}
