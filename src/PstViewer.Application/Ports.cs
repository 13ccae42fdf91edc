/*
 * Declares the ports the application layer works through: a file store for case folders,
 * manifests, working copies and audit files; a per-case repository that a factory creates from a
 * case root; a mail store reader that delivers folders and messages in batches; and services for
 * reports, exports and splitting PST stores. Only contracts appear here, so all behaviour lives in
 * the implementations.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PstViewer.Contracts;
using PstViewer.Domain;

namespace PstViewer.Application
{
    public interface ICaseFileStore
    {
        string DefaultOutputBaseFolder { get; }

        CaseRecord CreateCase(NewCaseRequest request);

        CaseRecord LoadManifest(string caseRoot);

        void SaveManifest(CaseRecord caseRecord);

        Task<PstSourceRecord> CreateVerifiedWorkingCopyAsync(CaseRecord caseRecord, string sourcePstPath, IProgress<IndexProgress> progress, CancellationToken cancellationToken);

        string ComputeSha256(string path);

        void SaveSourceManifest(CaseRecord caseRecord);

        /// <summary>
        /// Audit records can be appended to a case file here and to the repository through
        /// AppendAudit.
        /// </summary>
        void AppendAuditFile(string caseRoot, AuditEventRecord record);

        void DeleteCase(string caseRoot);
    }

    /// <summary>
    /// The repository is disposable, so whoever obtains one from the factory is responsible for
    /// disposing it.
    /// </summary>
    public interface ICaseRepository : IDisposable
    {
        string DatabasePath { get; }

        bool FullTextSearchAvailable { get; }

        void Initialize();

        void SaveCase(CaseRecord caseRecord);

        void SaveSource(PstSourceRecord source);

        IReadOnlyList<PstSourceRecord> GetSources();

        /// <summary>
        /// The batch inserts take the same FolderDto and MessageDto lists that the mail store
        /// reader passes to its batch callbacks.
        /// </summary>
        void InsertFolderBatch(IReadOnlyList<FolderDto> folders);

        void InsertMessageBatch(IReadOnlyList<MessageDto> messages);

        IReadOnlyList<FolderRecord> GetFolders(string sourceId = null);

        IReadOnlyList<MessageRecord> SearchMessages(SearchCriteria criteria);

        MessageRecord GetMessage(long messageId);

        IReadOnlyList<RecipientRecord> GetRecipients(long messageId);

        IReadOnlyList<AttachmentRecord> GetAttachments(long? messageId = null);

        /// <summary>
        /// When omitted, the limits default to 500 participants here and 1000 audit events below.
        /// </summary>
        IReadOnlyList<ParticipantSummary> GetParticipants(int limit = 500);

        IReadOnlyList<TimelinePoint> GetTimeline();

        CaseStatistics GetStatistics();

        void UpdateReview(MessageReviewUpdate update);

        void AppendAudit(AuditEventRecord record);

        IReadOnlyList<AuditEventRecord> GetAuditEvents(int limit = 1000, string sourceId = null);

        void ClearSourceIndex(string sourceId);
    }

    public interface ICaseRepositoryFactory
    {
        ICaseRepository Create(string caseRoot);
    }

    public interface IMailStoreReader
    {
        ReaderEnvironmentStatus DetectEnvironment();

        /// <summary>
        /// Folders and messages arrive through task-returning callbacks rather than a returned
        /// list. The caller supplies the pause gate and cancellation token and receives an
        /// IndexResult at the end.
        /// </summary>
        Task<IndexResult> IndexStoreAsync(
            IndexStoreRequest request,
            Func<IReadOnlyList<FolderDto>, Task> folderBatch,
            Func<IReadOnlyList<MessageDto>, Task> messageBatch,
            IProgress<IndexProgress> progress,
            ManualResetEventSlim pauseGate,
            CancellationToken cancellationToken);
    }

    public interface ICaseReportService
    {
        ExportResult GeneratePdf(string outputPath, CaseReportData data);

        ExportResult GenerateHtml(string outputPath, CaseReportData data);

        ExportResult GenerateCsv(string outputPath, IReadOnlyList<MessageRecord> messages);
    }

    public interface IComprehensiveExportService
    {
        Task<ExportSummaryResult> ExecuteExportAsync(
            ExportRequest request,
            IReadOnlyList<MessageRecord> messages,
            IReadOnlyList<AttachmentRecord> attachments,
            CaseRecord caseRecord,
            IProgress<ExportProgressInfo> progress,
            CancellationToken cancellationToken);
    }

    public interface IPstSplitService
    {
        /// <summary>
        /// Splitting uses the same pause gate and IndexProgress reporting as indexing.
        /// </summary>
        Task<PstSplitResult> SplitAsync(
            PstSplitRequest request,
            IProgress<IndexProgress> progress,
            ManualResetEventSlim pauseGate,
            CancellationToken cancellationToken);
    }
}
