/*
 * Runs PST indexing end to end through the workspace service, using sample files found by walking
 * up from the test binary folder. Each test starts from a fresh case created in the constructor.
 * The tests add sources, then check stored messages, recipients, attachments, folders, audit
 * events, progress and source status. They also cover a failing input, the pause gate,
 * cancellation, index repair and reader detection. SyncProgress makes progress capture
 * deterministic by running each callback on the reporting thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PstViewer.Application;
using PstViewer.Domain;
using PstViewer.Infrastructure.Pst;
using PstViewer.Infrastructure.Storage;
using Xunit;

namespace PstViewer.Tests
{
    /// <summary>
    /// PST jobs through CaseWorkspaceService and WorkerPstReader as App composes them, on the
    /// sample files in ../shared/testdata.
    /// </summary>
    public sealed class PstIndexingTests : WorkspaceTestBase
    {
        public PstIndexingTests()
        {
            _service.CreateCase(new NewCaseRequest { Name = "PST case", OutputBaseFolder = _root });
        }

        /// <summary>
        /// Walks from AppContext.BaseDirectory up through each parent and returns the first
        /// &lt;dir&gt;/shared/testdata/&lt;name&gt; that exists. If the filesystem root is reached
        /// without a match, it throws FileNotFoundException, so a missing sample fails during
        /// setup.
        /// </summary>
        internal static string Sample(string name)
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string path = Path.Combine(dir.FullName, "shared", "testdata", name);
                if (File.Exists(path)) return path;
            }
            throw new FileNotFoundException("Sample PST not found in ../shared/testdata.", name);
        }

        [Fact]
        public async Task AddAndIndexPst_StoresItemRecipientsAndVerifiedAttachments()
        {
            var reports = new List<IndexProgress>();
            // An already-set ManualResetEventSlim is an open pause gate, so indexing never waits.
            var source = await _service.AddAndIndexPstAsync(Sample("attachAndInline.pst"), new SyncProgress<IndexProgress>(reports.Add), new ManualResetEventSlim(true), CancellationToken.None);

            // WorkingSha256 must equal the hash of the sample itself, showing that the working
            // copy is byte-identical to the original.
            Assert.Equal(("Indexed", 1, 2), (source.IndexStatus, source.MessageCount, source.AttachmentCount));
            Assert.Equal(new CaseFileStore().ComputeSha256(Sample("attachAndInline.pst")), source.WorkingSha256);
            var item = Assert.Single(_service.GetAllMessages());
            Assert.Equal(("Email", "Attach and inline"), (item.Category, item.Subject));
            Assert.Equal("xmailuser@xmailserver.test", _service.GetRecipients(item.Id).Single().EmailAddress);
            var attachments = _service.GetAttachments(item.Id);
            Assert.Equal(new[] { "attach.png", "image001.png" }, attachments.Select(a => a.FileName));
            // The hashes of the files that pffexport writes for the same attachments.
            Assert.Equal(new[] { "a2c7da16d971c5056e2f93f9d21ee1463c9ea617cf3420c0ed6d1f510c11f74b", "c2ea3576f201c70a3eda49aa5d323a38c703d4162262b27470ed281fda757d5e" }, attachments.Select(a => new CaseFileStore().ComputeSha256(a.StoredPath)));
            // Every stored attachment file must lie inside the case root folder.
            Assert.All(attachments, a => Assert.StartsWith(_service.CurrentCase.RootPath, a.StoredPath));
            Assert.Contains(_service.GetAuditEvents(), e => e.EventCode == "PST_INDEX_COMPLETED");
            Assert.Contains(reports, p => p.Phase == "Indexing" && p.Percent == 100);
        }

        [Fact]
        public async Task AddAndIndexPst_ReadsStandardFoldersCategoriesAndBodies()
        {
            var distList = await _service.AddAndIndexPstAsync(Sample("dist-list.pst"), null, null, CancellationToken.None);
            await _service.AddAndIndexPstAsync(Sample("msgInMsg.pst"), null, null, CancellationToken.None);

            // Folder paths join names with '/' beneath "Top of Personal Folders".
            var paths = _service.GetFolders(distList.Id).Select(f => f.FolderPath).ToList();
            Assert.Contains("Top of Personal Folders", paths);
            Assert.Contains("Top of Personal Folders/Inbox", paths);
            Assert.Contains("Top of Personal Folders/Contacts", paths);
            Assert.Equal("Test appointment", _service.SearchMessages(new SearchCriteria { Category = "Calendar" }).Single().Subject);
            // Category "Contact" covers both the contact and the distribution-list item classes.
            // OrderBy removes any dependence on index order.
            Assert.Equal(new[] { "IPM.Contact", "IPM.DistList" }, _service.SearchMessages(new SearchCriteria { Category = "Contact" }).Select(m => m.ItemClass).OrderBy(c => c));
            var email = _service.SearchMessages(new SearchCriteria { Text = "attachments" }).Single();
            // The body is kept both on the message row and in the file named by BodyTextPath.
            Assert.Equal("I have attachments!", email.BodyText);
            Assert.Equal("I have attachments!", File.ReadAllText(email.BodyTextPath));
        }

        [Fact]
        public async Task AddAndIndexPst_NotAPst_EndsFailedWithReaderMessageAndCaseStaysUsable()
        {
            string fake = Path.Combine(_root, "notes.pst");
            File.WriteAllText(fake, "plain text, not a PST");

            // A non-PST file throws InvalidOperationException carrying the reader's message. The
            // source is still recorded as Failed, and a later add in the same case still indexes.
            var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => _service.AddAndIndexPstAsync(fake, null, null, CancellationToken.None));

            Assert.Contains("libpff", failure.Message);
            Assert.Equal("Failed", _service.GetSources().Single().IndexStatus);
            var indexed = await _service.AddAndIndexPstAsync(Sample("msgInMsg.pst"), null, null, CancellationToken.None);
            Assert.Equal("Indexed", indexed.IndexStatus);

            // The .ost file also throws, and the source count stays at 2 (the failed .pst and the
            // indexed sample), so the rejected file adds no source.
            string ost = Path.Combine(_root, "mail.ost");
            File.WriteAllText(ost, "offline store");
            await Assert.ThrowsAsync<InvalidOperationException>(() => _service.AddAndIndexPstAsync(ost, null, null, CancellationToken.None));
            Assert.Equal(2, _service.GetSources().Count);
        }

        [Fact]
        public async Task PauseGate_HoldsBatchesUntilSet_AndCancelLeavesSourceCancelledWithNoRows()
        {
            // An unset gate holds the job. After three seconds the task is still pending and no
            // folder rows exist, so nothing is stored before the gate opens.
            var gate = new ManualResetEventSlim(false);
            var held = _service.AddAndIndexPstAsync(Sample("msgInMsg.pst"), null, gate, CancellationToken.None);
            await Task.Delay(3000);
            Assert.False(held.IsCompleted);
            Assert.Empty(_service.GetFolders());
            gate.Set();
            Assert.Equal("Indexed", (await held).IndexStatus);

            using (var cancellation = new CancellationTokenSource())
            {
                // This gate is never set, so only the token can end the job. The job returns a
                // source marked Cancelled with zero messages and no folder rows, rather than
                // throwing.
                var cancelled = _service.AddAndIndexPstAsync(Sample("dist-list.pst"), null, new ManualResetEventSlim(false), cancellation.Token);
                await Task.Delay(3000);
                cancellation.Cancel();
                var source = await cancelled;
                Assert.Equal(("Cancelled", 0), (source.IndexStatus, source.MessageCount));
                Assert.Empty(_service.GetFolders(source.Id));
            }
        }

        [Fact]
        public async Task RepairMissingSourceIndexes_RebuildsRowsOfASourceWhoseIndexIsGone()
        {
            var source = await _service.AddAndIndexPstAsync(Sample("attachAndInline.pst"), null, null, CancellationToken.None);
            // A separate repository on the same case root clears this source's index rows, and
            // HasMissingSourceIndexes must notice this.
            using (var repository = new SqliteCaseRepositoryFactory(_logger).Create(_service.CurrentCase.RootPath))
            {
                repository.Initialize();
                repository.ClearSourceIndex(source.Id);
            }
            Assert.True(_service.HasMissingSourceIndexes());

            // Repair must rebuild the message rows and log PST_INDEX_REPAIR_COMPLETED.
            await _service.RepairMissingSourceIndexesAsync(null, CancellationToken.None);

            Assert.False(_service.HasMissingSourceIndexes());
            Assert.Equal("Attach and inline", _service.GetAllMessages().Single().Subject);
            Assert.Contains(_service.GetAuditEvents(), e => e.EventCode == "PST_INDEX_REPAIR_COMPLETED");
        }

        [Fact]
        public void DetectReader_TellsWhetherTheWorkerAndLibpffCanRun()
        {
            Assert.True(_service.DetectReader().IsAvailable);
            // The service's reader must be available, while a WorkerPstReader built with _root
            // must report that it is not.
            Assert.False(new WorkerPstReader(_logger, _root).DetectEnvironment().IsAvailable);
        }
    }

    /// <summary>
    /// Reports on the reporting thread, so a test sees each report before the next step runs.
    /// </summary>
    internal sealed class SyncProgress<T> : IProgress<T>
    {
        private readonly Action<T> _report;
        public SyncProgress(Action<T> report) { _report = report; }
        /// <summary>
        /// Locking on the instance lets concurrent reports reach the callback one at a time, so a
        /// callback such as List.Add needs no locking of its own.
        /// </summary>
        public void Report(T value) { lock (this) _report(value); }
    }
}
