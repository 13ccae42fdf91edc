/*
 * These tests drive CaseWorkspaceService, composed by the base class, with a scripted reader
 * instead of a real PST parser. Each test builds its own case under a fresh temporary root, adds
 * small text files as sources, and lets BatchReader push two folders and five messages in two
 * batches. The tests then check what lands on disk (manifest, database, audit log, attachments,
 * diagnostic logs) and what the service's queries, searches, statistics and exports return. The
 * shared fields _root, _logger and _service come from WorkspaceTestBase, and each test gets a new
 * instance, so no state crosses tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PstViewer.Application;
using PstViewer.Contracts;
using PstViewer.Domain;
using PstViewer.Infrastructure.Storage;
using Xunit;

namespace PstViewer.Tests
{
    /// <summary>
    /// The storage jobs through CaseWorkspaceService, composed as App composes it; the reader
    /// hands over prepared batches as the indexer does.
    /// </summary>
    public sealed class CaseWorkspaceStorageTests : WorkspaceTestBase
    {
        /// <summary>
        /// Handing in BatchReader means no PST is parsed: every indexed source yields the same
        /// fixed folders and messages, which is what the counts asserted below rely on.
        /// </summary>
        public CaseWorkspaceStorageTests() : base(new BatchReader())
        {
        }

        /// <summary>
        /// The colon in "Case: one" is not kept in the folder name; the first test expects the
        /// folder "Case_ one".
        /// </summary>
        private CaseRecord NewCase() { return _service.CreateCase(new NewCaseRequest { Name = "Case: one", Reference = "R-1", OutputBaseFolder = Path.Combine(_root, "cases") }); }

        private async Task<PstSourceRecord> AddSource(string name)
        {
            string pst = Path.Combine(_root, name + ".pst");
            // BatchReader never reads this file, so any content works; the text differs per name
            // so each source file is distinct.
            File.WriteAllText(pst, "source " + name);
            return await _service.AddAndIndexPstAsync(pst, null, null, CancellationToken.None);
        }

        /// <summary>
        /// Every rolling "pstviewer-*.log" is joined into one string, and each is opened with
        /// FileShare.ReadWrite so the read succeeds while the logger still has the file open for
        /// writing.
        /// </summary>
        private string LogText() { return string.Concat(Directory.GetFiles(Path.Combine(_root, "logs"), "pstviewer-*.log").Select(path => { using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) using (var r = new StreamReader(s)) return r.ReadToEnd(); })); }

        [Fact]
        public void CreateCase_WritesCaseFolderWithManifestDatabaseAndAudit()
        {
            var record = NewCase();

            Assert.Equal(Path.Combine(_root, "cases", "Case_ one"), record.RootPath);
            Assert.True(File.Exists(Path.Combine(record.RootPath, "CaseManifest.json")));
            Assert.True(File.Exists(Path.Combine(record.RootPath, "CaseIndex.db")));
            Assert.Contains("CASE_CREATED", File.ReadAllText(Path.Combine(record.RootPath, "AuditLog.jsonl")));
            Assert.Contains(_service.GetAuditEvents(), e => e.EventCode == "CASE_CREATED");
            // A second case with the same name gets the " (2)" suffix instead of reusing the
            // existing folder.
            Assert.Equal("Case_ one (2)", Path.GetFileName(NewCase().RootPath));
        }

        [Fact]
        public async Task OpenCase_FromMovedFolder_OpensWithItsSourcesWhereItIsNow()
        {
            string oldRoot = NewCase().RootPath;
            await AddSource("mail");
            _service.CloseCase();
            string newRoot = Path.Combine(_root, "moved");
            // The case is closed before the move, and the asserts below expect the source and
            // attachment paths under the new location.
            Directory.Move(oldRoot, newRoot);

            var record = _service.OpenCase(newRoot);

            Assert.Equal("Open", record.Status);
            var source = Assert.Single(_service.GetSources());
            Assert.StartsWith(newRoot, source.WorkingPath);
            Assert.True(File.Exists(source.WorkingPath));
            Assert.StartsWith(newRoot, _service.GetAttachments().Single().StoredPath);
            Assert.True(File.Exists(_service.GetAttachments().Single().StoredPath));

            _service.CloseCase();
            // With the database deleted, the source still comes back on reopen, but its index is
            // reported as missing.
            File.Delete(Path.Combine(newRoot, "CaseIndex.db"));
            _service.OpenCase(newRoot);
            Assert.Single(_service.GetSources());
            Assert.True(_service.HasMissingSourceIndexes());
        }

        [Fact]
        public async Task CloseCase_RecordsClosingHashes_AndDeleteRemovesTheFolder()
        {
            string root = NewCase().RootPath;
            var source = await AddSource("mail");
            // Appending to the working copy changes its content after indexing, so the closing
            // check flags WorkingCopyChanged in the manifest.
            File.AppendAllText(source.WorkingPath, "tampered");
            _service.CloseCase();

            // A separate CaseFileStore reads the manifest straight from disk, so the closed state
            // is checked apart from the service.
            var closed = new CaseFileStore().LoadManifest(root);
            Assert.Equal("Closed", closed.Status);
            Assert.True(closed.Sources.Single().WorkingCopyChanged);
            Assert.Contains("CASE_CLOSED", File.ReadAllText(Path.Combine(root, "AuditLog.jsonl")));

            // The case is reopened so DeleteCurrentCase has a current case to remove.
            _service.OpenCase(root);
            _service.DeleteCurrentCase();
            Assert.False(Directory.Exists(root));
            Assert.False(_service.HasOpenCase);
        }

        [Fact]
        public async Task BrowseAndSearch_ReadsFoldersItemsRecipientsAttachmentsWithinCriteria()
        {
            NewCase();
            var source = await AddSource("mail");
            Assert.Equal("Indexed", source.IndexStatus);
            // Five is the three Inbox items from the first message batch plus the two Sent items
            // from the second.
            Assert.Equal(5, source.MessageCount);

            var folders = _service.GetFolders(source.Id);
            Assert.Equal(new[] { "Inbox", "Sent" }, folders.Select(f => f.Name));
            var inbox = _service.GetAllMessages(folders[0].LocalKey);
            Assert.Equal(3, inbox.Count);
            // Only "Invoice" carries an attachment, so Single picks it out of the three Inbox
            // messages.
            var withAttachment = _service.GetMessage(inbox.Single(m => m.AttachmentCount == 1).Id);
            Assert.Equal("Invoice", withAttachment.Subject);
            Assert.Equal("bob@example.test", _service.GetRecipients(withAttachment.Id).Single().EmailAddress);
            var attachment = _service.GetAttachments(withAttachment.Id).Single();
            Assert.Equal("Invoice", attachment.ParentSubject);
            Assert.True(File.Exists(attachment.StoredPath));

            Assert.True(_service.FullTextSearchAvailable);
            var found = _service.SearchMessages(new SearchCriteria { Text = "pineapple" });
            Assert.Equal("Lunch", found.Single().Subject);
            Assert.Equal(2, _service.SearchMessages(new SearchCriteria { Category = "Calendar" }).Count);
            // Messages fall on Jan 1 to Jan 4 at 09:00 UTC. The window from Jan 2 00:00 to Jan 3
            // 23:00 keeps Invoice (Jan 2) and Lunch (Jan 3), and drops Hello (Jan 1) plus Meeting
            // and Review (Jan 4).
            Assert.Equal(new[] { "Invoice", "Lunch" }, _service.SearchMessages(new SearchCriteria { FromUtc = new DateTime(2024, 1, 2, 0, 0, 0, DateTimeKind.Utc), ToUtc = new DateTime(2024, 1, 3, 23, 0, 0, DateTimeKind.Utc) }).Select(m => m.Subject));
            Assert.Equal(2, _service.SearchMessages(new SearchCriteria { Limit = 2 }).Count);
            // A full-text query with an unbalanced quote must return an empty list rather than
            // throw.
            Assert.Empty(_service.SearchMessages(new SearchCriteria { Text = "\"unbalanced AND" }));

            _service.RecordUserSearch(found.Count);
            Assert.Contains(_service.GetAuditEvents(), e => e.EventCode == "SEARCH_EXECUTED");
        }

        [Fact]
        public async Task UpdateReview_IsStoredSearchableAndAudited()
        {
            NewCase();
            await AddSource("mail");
            long id = _service.GetAllMessages().First().Id;

            _service.UpdateReview(new MessageReviewUpdate { MessageId = id, ReviewState = ReviewState.Relevant, IsBookmarked = true, Tags = "hot", Notes = "check the totals" });

            var message = _service.GetMessage(id);
            Assert.Equal(ReviewState.Relevant, message.ReviewState);
            Assert.True(message.IsBookmarked);
            Assert.Equal("check the totals", message.Notes);
            // Notes text becomes searchable: "totals" appears only in the notes, not in any
            // subject or body.
            Assert.Equal(id, _service.SearchMessages(new SearchCriteria { Text = "totals" }).Single().Id);
            Assert.Equal(1, _service.GetStatistics().BookmarkCount);
            Assert.Contains(_service.GetAuditEvents(), e => e.EventCode == "MESSAGE_REVIEW_UPDATED");
        }

        [Fact]
        public async Task StatisticsParticipantsTimeline_AndExportsAuditedWithFileHash()
        {
            string root = NewCase().RootPath;
            await AddSource("mail");

            var statistics = _service.GetStatistics();
            // The tuple compares all four counts at once: one source, two folders, five messages
            // and one attachment.
            Assert.Equal((1, 2, 5, 1), (statistics.SourceCount, statistics.FolderCount, statistics.MessageCount, statistics.AttachmentCount));
            var top = _service.GetParticipants().First();
            // Every message is from alice, so she tops the list with a count of five. Her first
            // communication is Hello at Jan 1 09:00.
            Assert.Equal(("alice@example.test", 5), (top.EmailAddress, top.TotalCount));
            Assert.Equal(new DateTime(2024, 1, 1, 9, 0, 0, DateTimeKind.Utc), top.FirstCommunicationUtc);
            var timeline = _service.GetTimeline();
            // Four timeline days: Jan 1, 2 and 3 hold one message each, and Jan 4 holds both
            // Calendar items. The Jan 2 point carries Invoice's attachment.
            Assert.Equal(4, timeline.Count);
            Assert.Equal(1, timeline.Single(p => p.Date == new DateTime(2024, 1, 2)).AttachmentCount);

            var result = _service.ExportHtml(Path.Combine(root, "report.html"), _service.GetAllMessages(), "All items");
            Assert.Contains(_service.GetAuditEvents(), e => e.EventCode == "HTML_REPORT_EXPORTED" && e.Details.Contains(result.Sha256));
            string other = Path.Combine(root, "notes.txt");
            File.WriteAllText(other, "notes");
            _service.RecordFileExport(null, null, other);
            // The expected hash is computed independently with a new CaseFileStore, so the audit
            // details must contain the real SHA-256 of the exported file.
            Assert.Contains(_service.GetAuditEvents(), e => e.EventCode == "FILE_EXPORTED" && e.Details.Contains(new CaseFileStore().ComputeSha256(other)));
        }

        [Fact]
        public async Task ClearSourceIndex_RemovesOnlyThatSourcesRows()
        {
            var record = NewCase();
            var first = await AddSource("first");
            var second = await AddSource("second");
            // ClearSourceIndex is called on a second repository opened straight on the case
            // folder, outside the service. Initialize runs first, and the using block disposes the
            // repository before the service queries again.
            using (var repository = new SqliteCaseRepositoryFactory(_logger).Create(record.RootPath))
            {
                repository.Initialize();
                repository.ClearSourceIndex(first.Id);
            }

            Assert.Empty(_service.GetFolders(first.Id));
            Assert.Equal(2, _service.GetFolders(second.Id).Count);
            Assert.All(_service.GetAllMessages(), m => Assert.Equal(second.Id, m.SourceId));
            // Each source produced its own "Lunch", so after clearing the first source exactly one
            // pineapple match remains.
            Assert.Single(_service.SearchMessages(new SearchCriteria { Text = "pineapple" }));
            Assert.True(_service.HasMissingSourceIndexes());
        }

        [Fact]
        public void OpenCase_WithoutManifest_ThrowsAndLogsCaseOpenFailed()
        {
            string empty = Directory.CreateDirectory(Path.Combine(_root, "empty")).FullName;

            Assert.Throws<FileNotFoundException>(() => _service.OpenCase(empty));
            // The failure must reach the diagnostic log even though no case is open to audit it.
            Assert.Contains("CASE_OPEN_FAILED", LogText());
        }

        [Fact]
        public void DiagnosticLog_TagsEntriesWithOpenCase_AndKeepsStartupDiagnosticsUntilCleared()
        {
            string caseId = NewCase().Id;
            _logger.Info("TEST_EVENT", "Test", "entry");
            // While a case is open, each log line is tagged with "case=" and that case's id.
            Assert.Contains("TEST_EVENT Test case=" + caseId, LogText());

            // A processing failure is also written to startup-diagnostics.log, which stays until
            // ClearStartupDiagnostics deletes it.
            _logger.RecordProcessingFailure("PST_INDEX_FAILED", "IndexStore", new InvalidOperationException("broken"));
            string startup = Path.Combine(_root, "logs", "startup-diagnostics.log");
            Assert.Contains("broken", File.ReadAllText(startup));
            _logger.ClearStartupDiagnostics();
            Assert.False(File.Exists(startup));
        }

        private sealed class BatchReader : IMailStoreReader
        {
            public ReaderEnvironmentStatus DetectEnvironment() { return new ReaderEnvironmentStatus { IsAvailable = true }; }

            public async Task<IndexResult> IndexStoreAsync(IndexStoreRequest request, Func<IReadOnlyList<FolderDto>, Task> folderBatch, Func<IReadOnlyList<MessageDto>, Task> messageBatch, IProgress<IndexProgress> progress, ManualResetEventSlim pauseGate, CancellationToken cancellationToken)
            {
                // Folder keys are prefixed with the source id, so two sources indexed into one
                // case get distinct keys such as "id:1" and "id:2".
                string s = request.SourceId, inbox = s + ":1", sent = s + ":2";
                // The attachment is written under the case's Attachments folder, so it moves with
                // the case folder and is deleted with it.
                string stored = Path.Combine(request.CaseRootPath, "Attachments", s, "invoice.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(stored));
                File.WriteAllText(stored, "invoice");
                // Folders are sent before any message, so each message's FolderKey refers to a
                // folder already delivered.
                await folderBatch(new[] { new FolderDto { SourceId = s, LocalKey = inbox, Name = "Inbox", FolderPath = "Inbox", ItemCount = 3 }, new FolderDto { SourceId = s, LocalKey = sent, Name = "Sent", FolderPath = "Sent", ItemCount = 2 } });
                var day = new DateTime(2024, 1, 1, 9, 0, 0, DateTimeKind.Utc);
                // Every item is from alice to bob; the Recipients initializer adds to the list the
                // DTO already holds. SentUtc is Jan 1 09:00 plus the given number of days.
                MessageDto Item(string folder, string subject, int days, string category = "Email", string body = null) => new MessageDto { SourceId = s, FolderKey = folder, FolderPath = folder == inbox ? "Inbox" : "Sent", Category = category, Subject = subject, FromAddress = "alice@example.test", SentUtc = day.AddDays(days), BodyText = body, Recipients = { new RecipientDto { RecipientType = "To", EmailAddress = "bob@example.test" } } };
                var invoice = Item(inbox, "Invoice", 1);
                // SizeBytes 7 matches the seven characters written to the stored file.
                invoice.Attachments.Add(new AttachmentDto { FileName = "invoice.txt", SizeBytes = 7, Sha256 = "x", StoredPath = stored });
                await messageBatch(new[] { Item(inbox, "Hello", 0), invoice, Item(inbox, "Lunch", 2, body: "Bring the pineapple cake") });
                await messageBatch(new[] { Item(sent, "Meeting", 3, "Calendar"), Item(sent, "Review", 3, "Calendar") });
                // The returned counts match what the two batches delivered: two folders, five
                // messages and one attachment.
                return new IndexResult { Success = true, FolderCount = 2, MessageCount = 5, AttachmentCount = 1 };
            }
        }
    }
}
