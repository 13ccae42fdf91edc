/*
 * Keeps one case open at a time. Creating or opening a case first closes any current case. It then
 * loads or creates the case record through the file store, opens a per-case repository and copies
 * the record and its sources into it. Queries, review updates and exports then delegate to that
 * repository, and most of them refuse to run without an open case. PST import makes a verified
 * working copy and registers the source in both manifests and the repository. It then streams
 * folder and message batches from the mail store reader into the repository, and clears that
 * source's rows again on cancellation or failure. Audit events go to the case audit file, the
 * repository and the diagnostic log together. Failures are logged once per exception object by
 * tagging its Data dictionary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PstViewer.Contracts;
using PstViewer.Domain;

namespace PstViewer.Application
{
    /// <summary>
    /// Holds no locks. CurrentCase and _repository are replaced by create, open, close and delete
    /// while every other member reads them.
    /// </summary>
    public sealed class CaseWorkspaceService : IDisposable
    {
        /// <summary>
        /// Keys set in Exception.Data by RecordFailure. A rethrown exception that passes through
        /// nested guards is therefore logged and audited only once.
        /// </summary>
        private const string DiagnosticLoggedKey = "PstViewer.DiagnosticLogged";
        private const string AuditLoggedKey = "PstViewer.AuditLogged";
        private readonly ICaseFileStore _fileStore;
        private readonly ICaseRepositoryFactory _repositoryFactory;
        private readonly IMailStoreReader _mailStoreReader;
        private readonly ICaseReportService _reportService;
        private readonly IDiagnosticLogger _logger;
        private readonly IPstSplitService _splitService;
        private readonly IComprehensiveExportService _comprehensiveExportService;
        /// <summary>
        /// Null whenever no case is open. OpenRepository sets it, and CloseCase and
        /// DeleteCurrentCase clear it.
        /// </summary>
        private ICaseRepository _repository;

        /// <summary>
        /// The split and comprehensive export services are optional. SplitPstAsync throws
        /// NotSupportedException when no split service was given.
        /// </summary>
        public CaseWorkspaceService(ICaseFileStore fileStore, ICaseRepositoryFactory repositoryFactory, IMailStoreReader mailStoreReader, ICaseReportService reportService, IDiagnosticLogger logger, IPstSplitService splitService = null, IComprehensiveExportService comprehensiveExportService = null)
        {
            _fileStore = fileStore ?? throw new ArgumentNullException(nameof(fileStore));
            _repositoryFactory = repositoryFactory ?? throw new ArgumentNullException(nameof(repositoryFactory));
            _mailStoreReader = mailStoreReader ?? throw new ArgumentNullException(nameof(mailStoreReader));
            _reportService = reportService ?? throw new ArgumentNullException(nameof(reportService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _splitService = splitService;
            _comprehensiveExportService = comprehensiveExportService;
        }

        public IComprehensiveExportService ComprehensiveExportService { get { return _comprehensiveExportService; } }

        public CaseRecord CurrentCase { get; private set; }
        /// <summary>
        /// Needs both the record and the repository. EnsureOpenCase and Audit rely on this check.
        /// </summary>
        public bool HasOpenCase { get { return CurrentCase != null && _repository != null; } }
        /// <summary>
        /// Reports false while no case is open, instead of throwing.
        /// </summary>
        public bool FullTextSearchAvailable { get { return _repository?.FullTextSearchAvailable ?? false; } }
        public string DefaultOutputBaseFolder { get { return _fileStore.DefaultOutputBaseFolder; } }

        /// <summary>
        /// The previous case is closed before the new one is created, so its closing hashes and
        /// CASE_CLOSED audit go to the old case. If a later step fails, no case is open, so
        /// RecordFailure can only write the diagnostic log, not an audit entry.
        /// </summary>
        public CaseRecord CreateCase(NewCaseRequest request)
        {
            return ExecuteGuarded("CASE_CREATE_FAILED", "CreateCase", () =>
            {
                if (request == null) throw new ArgumentNullException(nameof(request));
                CloseCase();
                var record = _fileStore.CreateCase(request);
                OpenRepository(record);
                Audit("CASE_CREATED", "CreateCase", "Created case '" + record.Name + "'.");
                return record;
            });
        }

        public CaseRecord OpenCase(string caseRoot)
        {
            return ExecuteGuarded("CASE_OPEN_FAILED", "OpenCase", () =>
            {
                // Whitespace-only paths are rejected with ArgumentNullException, like null.
                if (string.IsNullOrWhiteSpace(caseRoot)) throw new ArgumentNullException(nameof(caseRoot));
                CloseCase();
                var record = _fileStore.LoadManifest(caseRoot);
                // Status is set before OpenRepository so that the repository's SaveCase stores
                // "Open". The manifest is saved only after the repository initialised, so an
                // Initialize failure leaves the manifest file as it was.
                record.Status = "Open";
                OpenRepository(record);
                _fileStore.SaveManifest(record);
                Audit("CASE_OPENED", "OpenCase", "Opened case workspace.");
                return record;
            });
        }

        /// <summary>
        /// Points the logger's case context at this case, then creates and initialises the
        /// repository at the case root. It then writes the case record and each listed source into
        /// it. A null Sources list is treated as empty.
        /// </summary>
        private void OpenRepository(CaseRecord record)
        {
            CurrentCase = record ?? throw new ArgumentNullException(nameof(record));
            (_logger as ICaseDiagnosticLogContext)?.SetCase(record.RootPath, record.Id);
            _repository = _repositoryFactory.Create(record.RootPath);
            _repository.Initialize();
            _repository.SaveCase(record);
            foreach (var source in record.Sources ?? new List<PstSourceRecord>()) _repository.SaveSource(source);
        }

        /// <summary>
        /// Accepts only an existing file whose extension is ".pst", compared ignoring case, so
        /// "Mail.PST" passes. The source joins the case only after its working copy is verified. A
        /// run can end four ways: success returns the source, a cancelled reader result returns the
        /// source marked Cancelled, thrown cancellation rethrows, and any other failure rethrows
        /// after recording.
        /// </summary>
        public async Task<PstSourceRecord> AddAndIndexPstAsync(string pstPath, IProgress<IndexProgress> progress, ManualResetEventSlim pauseGate, CancellationToken cancellationToken)
        {
            EnsureOpenCase();
            if (string.IsNullOrWhiteSpace(pstPath) || !File.Exists(pstPath)) throw new FileNotFoundException("The selected PST file does not exist.", pstPath);
            if (!string.Equals(Path.GetExtension(pstPath), ".pst", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("PSTViewer Interop Edition supports healthy .pst files. OST files are outside this implementation scope.");

            // One correlation id links every log line and audit event of this import.
            string correlationId = Guid.NewGuid().ToString("N");
            var processingClock = Stopwatch.StartNew();
            // Wraps the caller's progress so that phase changes and 10% milestones are also
            // written to the diagnostic log.
            var loggingProgress = new ProcessingLogProgress(progress, _logger, correlationId, CurrentCase.Id);
            var sourceInfo = new FileInfo(pstPath);
            _logger.Info("PST_PROCESSING_STARTED", "Process PST", "Started processing " + sourceInfo.Name + " (" + FormatBytes(sourceInfo.Length) + ").", correlationId, CurrentCase.Id);

            var copyClock = Stopwatch.StartNew();
            PstSourceRecord source;
            try
            {
                source = await _fileStore.CreateVerifiedWorkingCopyAsync(CurrentCase, pstPath, loggingProgress, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the copy is rethrown without a failure record. The source
                // was never added to the case.
                throw;
            }
            catch (Exception exception)
            {
                RecordFailure("PST_IMPORT_FAILED", "CreateVerifiedWorkingCopy", exception, correlationId);
                _logger.Warning("PST_PROCESSING_FAILED", "Process PST", "Working-copy preparation failed after " + FormatDuration(processingClock.Elapsed) + ".", correlationId, CurrentCase.Id);
                (_logger as IStartupDiagnosticLogMaintenance)?.RecordProcessingFailure("PST_IMPORT_FAILED", "CreateVerifiedWorkingCopy", exception, correlationId, CurrentCase.Id);
                // RecordFailure has tagged the exception, so an outer guard that records it again
                // writes no duplicate.
                throw;
            }

            _logger.Info("PST_WORKING_COPY_VERIFIED", "Prepare working copy", "Created and SHA-256 verified the local working copy in " + FormatDuration(copyClock.Elapsed) + ". Size: " + FormatBytes(source.SizeBytes) + ". SHA-256: " + source.WorkingSha256 + ".", correlationId, CurrentCase.Id);
            // The source is added to the case, both manifests and the repository with status
            // "Indexing" before any rows are inserted. A run that stops abruptly therefore leaves
            // a visible Indexing source.
            source.CaseId = CurrentCase.Id;
            source.IndexStatus = "Indexing";
            CurrentCase.Sources.Add(source);
            CurrentCase.ModifiedUtc = DateTime.UtcNow;
            _fileStore.SaveManifest(CurrentCase);
            _fileStore.SaveSourceManifest(CurrentCase);
            _repository.SaveSource(source);
            // Removes any folder or message rows already stored under this source id before fresh
            // batches arrive.
            _repository.ClearSourceIndex(source.Id);
            Audit("PST_IMPORT_STARTED", "AddAndIndexPst", "Import started for " + Path.GetFileName(pstPath) + ".", correlationId, "Information", true, source.Id);
            _logger.Info("PST_INDEXING_STARTED", "Index PST", "Started local folder and message indexing.", correlationId, CurrentCase.Id);

            var request = new IndexStoreRequest { CaseId = CurrentCase.Id, SourceId = source.Id, WorkingPstPath = source.WorkingPath, CaseRootPath = CurrentCase.RootPath, BatchSize = IndexingDefaults.BatchSize };
            try
            {
                var indexingClock = Stopwatch.StartNew();
                // Each batch callback runs the repository insert on the thread pool. The token
                // passed to Task.Run only stops an insert that has not started yet.
                var result = await _mailStoreReader.IndexStoreAsync(
                    request,
                    folders => Task.Run(() => _repository.InsertFolderBatch(folders), cancellationToken),
                    messages => Task.Run(() => _repository.InsertMessageBatch(messages), cancellationToken),
                    loggingProgress,
                    pauseGate,
                    cancellationToken).ConfigureAwait(false);

                // A cancelled result clears the rows and zeroes the counts. Otherwise the counts
                // are copied from the result, even when Success is false.
                if (result.Cancelled) ResetSourceIndex(source, "Cancelled");
                else
                {
                    source.FolderCount = result.FolderCount;
                    source.MessageCount = result.MessageCount;
                    source.AttachmentCount = result.AttachmentCount;
                }
                source.IndexedUtc = result.Success ? DateTime.UtcNow : null;
                // Cancelled takes precedence. For example, Cancelled true gives "Cancelled",
                // Success true gives "Indexed", and neither gives "Failed". IndexedUtc is set only
                // on success.
                source.IndexStatus = result.Cancelled ? "Cancelled" : result.Success ? "Indexed" : "Failed";
                _repository.SaveSource(source);
                CurrentCase.ModifiedUtc = DateTime.UtcNow;
                _fileStore.SaveManifest(CurrentCase);
                _fileStore.SaveSourceManifest(CurrentCase);
                // The audit code depends only on Success, so a cancelled run is audited as
                // PST_INDEX_INCOMPLETE.
                Audit(result.Success ? "PST_INDEX_COMPLETED" : "PST_INDEX_INCOMPLETE", "IndexStore", result.Message ?? (result.Success ? "Index completed." : "Index did not complete."), correlationId, "Information", true, source.Id);
                _logger.Info("PST_INDEXING_FINISHED", "Index PST", "Status: " + source.IndexStatus + ". Folders: " + source.FolderCount + "; messages: " + source.MessageCount + "; attachments: " + source.AttachmentCount + "; worker errors: " + result.ErrorCount + "; duration: " + FormatDuration(indexingClock.Elapsed) + ".", correlationId, CurrentCase.Id);
                // An unsuccessful, uncancelled result becomes an exception. The general catch
                // below then resets the source to Failed and records the failure.
                if (!result.Success && !result.Cancelled) throw new InvalidOperationException(result.Message ?? "PST indexing failed.");
                if (result.Success)
                {
                    // Startup diagnostics are cleared only after a fully successful run.
                    _logger.Info("PST_PROCESSING_SUCCEEDED", "Process PST", "Completed in " + FormatDuration(processingClock.Elapsed) + ".", correlationId, CurrentCase.Id);
                    (_logger as IStartupDiagnosticLogMaintenance)?.ClearStartupDiagnostics();
                }
                return source;
            }
            catch (OperationCanceledException)
            {
                // Cancellation thrown by the reader or a batch insert clears the partial rows and
                // saves the manifests. It is then rethrown without a failure record.
                ResetSourceIndex(source, "Cancelled");
                _fileStore.SaveManifest(CurrentCase);
                _fileStore.SaveSourceManifest(CurrentCase);
                Audit("PST_INDEX_CANCELLED", "IndexStore", "Indexing was cancelled at a safe batch boundary.", correlationId, "Warning", true, source.Id);
                _logger.Warning("PST_PROCESSING_CANCELLED", "Process PST", "Cancelled after " + FormatDuration(processingClock.Elapsed) + ".", correlationId, CurrentCase.Id);
                throw;
            }
            catch (Exception exception)
            {
                // Any other failure discards the partial rows, marks the source Failed and
                // persists the manifests before recording and rethrowing.
                ResetSourceIndex(source, "Failed");
                _fileStore.SaveManifest(CurrentCase);
                _fileStore.SaveSourceManifest(CurrentCase);
                RecordFailure("PST_INDEX_FAILED", "IndexStore", exception, correlationId, source.Id);
                _logger.Warning("PST_PROCESSING_FAILED", "Process PST", "Indexing failed after " + FormatDuration(processingClock.Elapsed) + ".", correlationId, CurrentCase.Id);
                (_logger as IStartupDiagnosticLogMaintenance)?.RecordProcessingFailure("PST_INDEX_FAILED", "IndexStore", exception, correlationId, CurrentCase.Id);
                throw;
            }
        }

        /// <summary>
        /// Reads sources from the repository, not from CurrentCase.Sources.
        /// </summary>
        public IReadOnlyList<PstSourceRecord> GetSources() { EnsureOpenCase(); return _repository.GetSources(); }
        /// <summary>
        /// Needs no open case; the request is only checked for a source path and an output folder
        /// before delegating.
        /// </summary>
        public Task<PstSplitResult> SplitPstAsync(PstSplitRequest request, IProgress<IndexProgress> progress, ManualResetEventSlim pauseGate, CancellationToken cancellationToken)
        {
            if (_splitService == null) throw new NotSupportedException("PST splitting is not configured.");
            if (request == null || string.IsNullOrWhiteSpace(request.SourcePath) || string.IsNullOrWhiteSpace(request.OutputFolder)) throw new ArgumentException("Choose a source PST and output folder.");
            return _splitService.SplitAsync(request, progress, pauseGate, cancellationToken);
        }
        /// <summary>
        /// A source counts as missing its index when it claims messages but has no folder rows.
        /// </summary>
        public bool HasMissingSourceIndexes() { EnsureOpenCase(); return _repository.GetSources().Any(source => source.MessageCount > 0 && _repository.GetFolders(source.Id).Count == 0); }
        /// <summary>
        /// Rebuilds the rows of each source that HasMissingSourceIndexes would flag, one source at
        /// a time. The first source whose working copy is missing throws and stops the loop, so
        /// later sources stay unrepaired. No pause gate is passed, and progress is not wrapped, so
        /// repair cannot be paused and logs no milestones.
        /// </summary>
        public async Task RepairMissingSourceIndexesAsync(IProgress<IndexProgress> progress, CancellationToken cancellationToken)
        {
            EnsureOpenCase();
            try
            {
                foreach (var source in _repository.GetSources())
                {
                    if (source.MessageCount <= 0 || _repository.GetFolders(source.Id).Count > 0) continue;
                    if (string.IsNullOrWhiteSpace(source.WorkingPath) || !File.Exists(source.WorkingPath)) throw new FileNotFoundException("The verified PST working copy required to repair the index is missing.", source.WorkingPath);
                    string correlationId = Guid.NewGuid().ToString("N");
                    Audit("PST_INDEX_REPAIR_STARTED", "RepairIndex", "Rebuilding missing index rows for " + source.DisplayName + ".", correlationId, sourceId: source.Id);
                    _repository.ClearSourceIndex(source.Id);
                    source.IndexStatus = "Indexing";
                    _repository.SaveSource(source);
                    var result = await _mailStoreReader.IndexStoreAsync(new IndexStoreRequest { CaseId = CurrentCase.Id, SourceId = source.Id, WorkingPstPath = source.WorkingPath, CaseRootPath = CurrentCase.RootPath, BatchSize = IndexingDefaults.BatchSize }, folders => Task.Run(() => _repository.InsertFolderBatch(folders), cancellationToken), messages => Task.Run(() => _repository.InsertMessageBatch(messages), cancellationToken), progress, null, cancellationToken).ConfigureAwait(false);
                    // A cancelled result is turned into OperationCanceledException, which the
                    // catch below rethrows unrecorded.
                    if (result.Cancelled) { ResetSourceIndex(source, "Cancelled"); throw new OperationCanceledException(result.Message ?? "PST index repair was cancelled.", cancellationToken); }
                    if (!result.Success) { ResetSourceIndex(source, "Failed"); throw new InvalidOperationException(result.Message ?? "The missing PST index could not be rebuilt."); }
                    // The stored counts are replaced by those from the rebuilt index.
                    source.FolderCount = result.FolderCount; source.MessageCount = result.MessageCount; source.AttachmentCount = result.AttachmentCount; source.IndexedUtc = DateTime.UtcNow; source.IndexStatus = "Indexed";
                    _repository.SaveSource(source);
                    _fileStore.SaveManifest(CurrentCase);
                    _fileStore.SaveSourceManifest(CurrentCase);
                    Audit("PST_INDEX_REPAIR_COMPLETED", "RepairIndex", "Rebuilt " + result.MessageCount + " message(s) for " + source.DisplayName + ".", correlationId, sourceId: source.Id);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                // No correlation id is passed, so this failure entry is not linked to the repair's
                // audit events.
                RecordFailure("PST_INDEX_REPAIR_FAILED", "RepairIndex", exception);
                throw;
            }
        }
        public IReadOnlyList<FolderRecord> GetFolders(string sourceId = null) { EnsureOpenCase(); return _repository.GetFolders(sourceId); }
        public IReadOnlyList<MessageRecord> SearchMessages(SearchCriteria criteria)
        {
            return ExecuteGuarded("DATABASE_SEARCH_FAILED", "SearchMessages", () =>
            {
                EnsureOpenCase();
                // A null criteria is replaced by default criteria.
                return _repository.SearchMessages(criteria ?? new SearchCriteria());
            });
        }
        /// <summary>
        /// Results are capped at 100000 messages. A null folderKey leaves the folder filter unset.
        /// </summary>
        public IReadOnlyList<MessageRecord> GetAllMessages(string folderKey = null) { return SearchMessages(new SearchCriteria { FolderKey = folderKey, Limit = 100000 }); }
        /// <summary>
        /// Auditing is kept apart from SearchMessages, so internal searches such as GetAllMessages
        /// add no audit entries. Only searches the caller reports here are audited.
        /// </summary>
        public void RecordUserSearch(int resultCount, string sourceId = null)
        {
            EnsureOpenCase();
            Audit("SEARCH_EXECUTED", "SearchMessages", "User search returned " + resultCount + " result(s).", sourceId: sourceId);
        }
        public MessageRecord GetMessage(long id) { EnsureOpenCase(); return _repository.GetMessage(id); }
        public IReadOnlyList<RecipientRecord> GetRecipients(long messageId) { EnsureOpenCase(); return _repository.GetRecipients(messageId); }
        public IReadOnlyList<AttachmentRecord> GetAttachments(long? messageId = null) { EnsureOpenCase(); return _repository.GetAttachments(messageId); }
        public IReadOnlyList<ParticipantSummary> GetParticipants(int limit = 500) { EnsureOpenCase(); return _repository.GetParticipants(limit); }
        public IReadOnlyList<TimelinePoint> GetTimeline() { EnsureOpenCase(); return _repository.GetTimeline(); }
        /// <summary>
        /// Returns empty statistics instead of throwing when no case is open.
        /// </summary>
        public CaseStatistics GetStatistics() { return HasOpenCase ? _repository.GetStatistics() : new CaseStatistics(); }
        public IReadOnlyList<AuditEventRecord> GetAuditEvents(int limit = 1000, string sourceId = null) { EnsureOpenCase(); return _repository.GetAuditEvents(limit, sourceId); }
        public void UpdateReview(MessageReviewUpdate update)
        {
            ExecuteGuarded("REVIEW_SAVE_FAILED", "UpdateReview", () =>
            {
                EnsureOpenCase();
                if (update == null) throw new ArgumentNullException(nameof(update));
                // The review is saved before the audit is written. If the audit then fails, the
                // change stays saved but the call still throws under REVIEW_SAVE_FAILED.
                _repository.UpdateReview(update);
                Audit("MESSAGE_REVIEW_UPDATED", "UpdateReview", "Updated review metadata for message " + update.MessageId + ".");
            });
        }

        /// <summary>
        /// Builds a snapshot from the repository. Participants are capped at 100 and audit events
        /// at 500, and null messages become an empty list.
        /// </summary>
        public CaseReportData BuildReportData(IReadOnlyList<MessageRecord> messages, string searchDescription)
        {
            EnsureOpenCase();
            return new CaseReportData
            {
                Case = CurrentCase,
                Statistics = _repository.GetStatistics(),
                Sources = _repository.GetSources(),
                SelectedMessages = messages ?? Array.Empty<MessageRecord>(),
                Attachments = _repository.GetAttachments(),
                Participants = _repository.GetParticipants(100),
                Timeline = _repository.GetTimeline(),
                AuditEvents = _repository.GetAuditEvents(500),
                SearchDescription = searchDescription,
                GeneratedUtc = DateTime.UtcNow
            };
        }
        /// <summary>
        /// BuildReportData runs outside the guard, so with no open case this overload throws
        /// without a PDF_EXPORT_FAILED record.
        /// </summary>
        public ExportResult ExportPdf(string path, IReadOnlyList<MessageRecord> messages, string searchDescription) { return ExportPdf(path, BuildReportData(messages, searchDescription)); }
        public ExportResult ExportPdf(string path, CaseReportData data)
        {
            return ExecuteGuarded("PDF_EXPORT_FAILED", "ExportPdf", () =>
            {
                EnsureOpenCase();
                // The bound path replaces the caller's path and is the one used for generation and
                // for the audit entry.
                path = ExportPaths.BindExportFile(path);
                var result = _reportService.GeneratePdf(path, data ?? throw new ArgumentNullException(nameof(data)));
                AuditExportSafely("PDF_REPORT_EXPORTED", "ExportPdf", path, result);
                return result;
            });
        }

        /// <summary>
        /// Like the PDF overload, report data is gathered before the guard, so its failures carry
        /// no HTML_EXPORT_FAILED record.
        /// </summary>
        public ExportResult ExportHtml(string path, IReadOnlyList<MessageRecord> messages, string searchDescription) { return ExportHtml(path, BuildReportData(messages, searchDescription)); }
        public ExportResult ExportHtml(string path, CaseReportData data)
        {
            return ExecuteGuarded("HTML_EXPORT_FAILED", "ExportHtml", () =>
            {
                EnsureOpenCase();
                path = ExportPaths.BindExportFile(path);
                var result = _reportService.GenerateHtml(path, data ?? throw new ArgumentNullException(nameof(data)));
                AuditExportSafely("HTML_REPORT_EXPORTED", "ExportHtml", path, result);
                return result;
            });
        }

        public ExportResult ExportCsv(string path, IReadOnlyList<MessageRecord> messages)
        {
            return ExecuteGuarded("CSV_EXPORT_FAILED", "ExportCsv", () =>
            {
                EnsureOpenCase();
                path = ExportPaths.BindExportFile(path);
                // A null message list exports as an empty CSV rather than failing.
                var result = _reportService.GenerateCsv(path, messages ?? Array.Empty<MessageRecord>());
                AuditExportSafely("CSV_EXPORTED", "ExportCsv", path, result);
                return result;
            });
        }

        /// <summary>
        /// An export is already written when this runs. A failed audit write is therefore
        /// downgraded to a warning, and the export result is still returned.
        /// </summary>
        private void AuditExportSafely(string code, string operation, string path, ExportResult result)
        {
            try
            {
                Audit(code, operation, Path.GetFileName(path) + " SHA-256 " + result.Sha256 + ".");
            }
            catch (Exception exception)
            {
                _logger.Warning("EXPORT_AUDIT_DEFERRED", operation, exception.Message, caseId: CurrentCase?.Id);
            }
        }

        /// <summary>
        /// Needs no open case; it only asks the reader about its environment.
        /// </summary>
        public ReaderEnvironmentStatus DetectReader() { return _mailStoreReader.DetectEnvironment(); }

        /// <summary>
        /// Hashes a file some other component already wrote, so it can be audited like the built-in
        /// exports. A blank eventCode or operation falls back to "FILE_EXPORTED" or "Export".
        /// </summary>
        public void RecordFileExport(string eventCode, string operation, string path)
        {
            ExecuteGuarded("FILE_EXPORT_AUDIT_FAILED", operation ?? "Export", () =>
            {
                EnsureOpenCase();
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new FileNotFoundException("The exported file could not be found for audit recording.", path);
                string sha256 = _fileStore.ComputeSha256(path);
                Audit(string.IsNullOrWhiteSpace(eventCode) ? "FILE_EXPORTED" : eventCode, string.IsNullOrWhiteSpace(operation) ? "Export" : operation, Path.GetFileName(path) + " SHA-256 " + sha256 + ".");
            });
        }

        /// <summary>
        /// Runs two independent steps, each at most once per exception object. The diagnostic log
        /// entry is written whenever the exception is untagged. The audit entry needs an open case
        /// and a code that ForensicAuditPolicy accepts. Blank codes and operations fall back to
        /// generic names.
        /// </summary>
        public void RecordFailure(string eventCode, string operation, Exception exception, string correlationId = null, string sourceId = null)
        {
            string safeCode = string.IsNullOrWhiteSpace(eventCode) ? "CASE_OPERATION_FAILED" : eventCode;
            string safeOperation = string.IsNullOrWhiteSpace(operation) ? "CaseOperation" : operation;
            // A null exception is replaced so that the Data tagging below still works.
            exception = exception ?? new InvalidOperationException("The operation failed without an exception object.");

            if (!exception.Data.Contains(DiagnosticLoggedKey))
            {
                _logger.Error(safeCode, safeOperation, exception, correlationId, CurrentCase?.Id);
                exception.Data[DiagnosticLoggedKey] = true;
            }

            if (HasOpenCase && ForensicAuditPolicy.ShouldRecordFailure(safeCode) && !exception.Data.Contains(AuditLoggedKey))
            {
                try
                {
                    Audit(safeCode, safeOperation, SafeFailureDetails(exception), correlationId, "Error", sourceId: sourceId);
                    // The tag is set only after a successful audit write. A failed write therefore
                    // leaves the exception untagged, and a later call may try again.
                    exception.Data[AuditLoggedKey] = true;
                }
                catch (Exception auditException)
                {
                    _logger.Warning("FAILURE_AUDIT_WRITE_FAILED", safeOperation, SafeFailureDetails(auditException), correlationId, CurrentCase?.Id);
                }
            }
        }

        /// <summary>
        /// Cancellation passes through unrecorded. Other exceptions are recorded under the given
        /// code and then rethrown with "throw;", which keeps their original stack trace.
        /// </summary>
        private T ExecuteGuarded<T>(string eventCode, string operation, Func<T> action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            try
            {
                return action();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                RecordFailure(eventCode, operation, exception);
                throw;
            }
        }

        private void ExecuteGuarded(string eventCode, string operation, Action action)
        {
            // Adapts an Action to the generic guard by returning null.
            ExecuteGuarded<object>(eventCode, operation, () =>
            {
                action();
                return null;
            });
        }

        /// <summary>
        /// Produces a single-line audit detail by turning CR, LF and tab into spaces. The message
        /// is cut to 1000 characters and prefixed with the type name, for example "IOException:
        /// disk full".
        /// </summary>
        private static string SafeFailureDetails(Exception exception)
        {
            if (exception == null) return "The operation failed without exception details.";
            string message = (exception.Message ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");
            if (message.Length > 1000) message = message.Substring(0, 1000);
            return exception.GetType().Name + ": " + message;
        }

        /// <summary>
        /// Safe to call with no case open; it then only clears state. For an open case it rehashes
        /// each existing working copy, flags any change from the import hash, saves the manifests
        /// and audits the close. Errors there are recorded but swallowed, so disposal and clearing
        /// below always happen.
        /// </summary>
        public void CloseCase()
        {
            if (CurrentCase != null && _repository != null)
            {
                try
                {
                    foreach (var source in CurrentCase.Sources ?? new List<PstSourceRecord>())
                    {
                        if (!string.IsNullOrWhiteSpace(source.WorkingPath) && File.Exists(source.WorkingPath))
                        {
                            source.ClosingSha256 = _fileStore.ComputeSha256(source.WorkingPath);
                            // The hashes are compared ignoring case, so hex digests that differ
                            // only in letter case are not flagged as changed.
                            source.WorkingCopyChanged = !string.Equals(source.WorkingSha256, source.ClosingSha256, StringComparison.OrdinalIgnoreCase);
                            _repository.SaveSource(source);
                        }
                    }
                    CurrentCase.ModifiedUtc = DateTime.UtcNow;
                    CurrentCase.Status = "Closed";
                    _fileStore.SaveManifest(CurrentCase);
                    _fileStore.SaveSourceManifest(CurrentCase);
                    // This audit must run before the repository is disposed, because Audit does
                    // nothing once _repository is null.
                    Audit("CASE_CLOSED", "CloseCase", "Case closed and working-copy hashes recorded.");
                }
                catch (Exception exception)
                {
                    RecordFailure("CASE_CLOSE_FAILED", "CloseCase", exception);
                }
            }
            _repository?.Dispose();
            _repository = null;
            CurrentCase = null;
            (_logger as ICaseDiagnosticLogContext)?.ClearCase();
        }

        /// <summary>
        /// The deletion audit is written while the repository is still open, since Audit returns
        /// early once it is null. The repository is disposed before the file store deletes the case
        /// root.
        /// </summary>
        public void DeleteCurrentCase()
        {
            ExecuteGuarded("CASE_DELETE_FAILED", "DeleteCase", () =>
            {
                EnsureOpenCase();
                string root = CurrentCase.RootPath;
                Audit("CASE_DELETED", "DeleteCase", "Case deletion requested.");
                _repository.Dispose();
                _repository = null;
                _fileStore.DeleteCase(root);
                CurrentCase = null;
                (_logger as ICaseDiagnosticLogContext)?.ClearCase();
            });
        }

        /// <summary>
        /// Does nothing without an open case. The entry is written to the audit file (unless
        /// writeFile is false), then the repository, then the diagnostic log. If an earlier write
        /// throws, the later ones are skipped. A fresh correlation id is generated when none is
        /// given.
        /// </summary>
        private void Audit(string code, string operation, string details, string correlationId = null, string level = "Information", bool writeFile = true, string sourceId = null)
        {
            if (CurrentCase == null || _repository == null) return;
            var evt = new AuditEventRecord { TimestampUtc = DateTime.UtcNow, CaseId = CurrentCase.Id, SourceId = sourceId, EventCode = code, Operation = operation, Details = details, CorrelationId = correlationId ?? Guid.NewGuid().ToString("N"), Level = level };
            if (writeFile) _fileStore.AppendAuditFile(CurrentCase.RootPath, evt);
            _repository.AppendAudit(evt);
            _logger.Info(code, operation, details, evt.CorrelationId, CurrentCase.Id);
        }
        private void EnsureOpenCase() { if (!HasOpenCase) throw new InvalidOperationException("Open or create a PSTViewer case first."); }
        /// <summary>
        /// Clears the source's stored rows, zeroes its counts and saves its repository record.
        /// Manifests are not saved here; callers save them.
        /// </summary>
        private void ResetSourceIndex(PstSourceRecord source, string status)
        {
            _repository.ClearSourceIndex(source.Id);
            source.IndexStatus = status;
            source.IndexedUtc = null;
            source.FolderCount = 0;
            source.MessageCount = 0;
            source.AttachmentCount = 0;
            _repository.SaveSource(source);
        }

        /// <summary>
        /// Under an hour it shows minutes and seconds, for example 75 seconds gives "01:15". From
        /// an hour upward hours are added, so 3725 seconds gives "01:02:05".
        /// </summary>
        private static string FormatDuration(TimeSpan value)
        {
            return value.TotalHours >= 1 ? value.ToString(@"hh\:mm\:ss") : value.ToString(@"mm\:ss");
        }

        /// <summary>
        /// Picks the largest unit the value reaches: 1023 gives "1023 bytes", 1536 gives "1.5 KB",
        /// and 3221225472 gives "3.00 GB".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            const double KB = 1024d, MB = KB * 1024d, GB = MB * 1024d;
            if (bytes < KB) return bytes.ToString() + " bytes";
            if (bytes < MB) return (bytes / KB).ToString("0.0") + " KB";
            if (bytes < GB) return (bytes / MB).ToString("0.0") + " MB";
            return (bytes / GB).ToString("0.00") + " GB";
        }

        public void Dispose() { CloseCase(); }

        /// <summary>
        /// Passes every report to the caller's progress but logs only when the phase changes or the
        /// percentage reaches a new tens bucket. The diagnostic log is thus kept to a few lines per
        /// phase.
        /// </summary>
        private sealed class ProcessingLogProgress : IProgress<IndexProgress>
        {
            private readonly IProgress<IndexProgress> _inner;
            private readonly IDiagnosticLogger _logger;
            private readonly string _correlationId;
            private readonly string _caseId;
            private string _phase;
            /// <summary>
            /// Starts below every bucket so the first report is logged even at 0%.
            /// </summary>
            private int _lastMilestone = -1;

            public ProcessingLogProgress(IProgress<IndexProgress> inner, IDiagnosticLogger logger, string correlationId, string caseId)
            {
                _inner = inner;
                _logger = logger;
                _correlationId = correlationId;
                _caseId = caseId;
            }

            public void Report(IndexProgress value)
            {
                _inner?.Report(value);
                if (value == null) return;
                // Clamps to 0–100 and divides by ten, so 37% is bucket 3 and 100% is bucket 10. A
                // later 35% in the same phase stays in bucket 3 and is not logged.
                int milestone = Math.Max(0, Math.Min(100, value.Percent)) / 10;
                if (!string.Equals(_phase, value.Phase, StringComparison.Ordinal) || milestone > _lastMilestone)
                {
                    _phase = value.Phase;
                    _lastMilestone = milestone;
                    _logger.Info("PST_PROCESSING_PROGRESS", "Process PST", (value.Phase ?? "Processing") + " — " + value.Percent + "% complete. " + (value.Message ?? string.Empty), _correlationId, _caseId);
                }
            }
        }
    }
}
