/*
 * Checks the comprehensive export over a case holding two indexed sample PSTs. The constructor
 * builds that case, so every test starts with two messages and their attachments. Export writes
 * each run into its own subfolder of the test root, so the tests never share output.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PstViewer.Application;
using PstViewer.Domain;
using PstViewer.Infrastructure.Storage;
using Xunit;

namespace PstViewer.Tests
{
    public sealed class ComprehensiveExportTests : WorkspaceTestBase
    {
        /// <summary>
        /// xUnit constructors cannot be awaited, so each indexing task is waited on with
        /// GetAwaiter().GetResult(), which rethrows the original exception rather than an
        /// AggregateException.
        /// </summary>
        public ComprehensiveExportTests()
        {
            _service.CreateCase(new NewCaseRequest { Name = "Export case", Reference = "EX-1", OutputBaseFolder = _root });
            _service.AddAndIndexPstAsync(PstIndexingTests.Sample("attachAndInline.pst"), null, null, CancellationToken.None).GetAwaiter().GetResult();
            _service.AddAndIndexPstAsync(PstIndexingTests.Sample("msgInMsg.pst"), null, null, CancellationToken.None).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The folder is relative to _root, for example "full" gives &lt;_root&gt;/full, and the
        /// export receives every message and attachment in the case.
        /// </summary>
        private Task<ExportSummaryResult> Export(string folder, bool includeAttachments, IProgress<ExportProgressInfo> progress = null, CancellationToken cancellationToken = default)
        {
            return _service.ComprehensiveExportService.ExecuteExportAsync(new ExportRequest { OutputFolder = Path.Combine(_root, folder), IncludeAttachments = includeAttachments }, _service.GetAllMessages(), _service.GetAttachments(), _service.CurrentCase, progress, cancellationToken);
        }

        [Fact]
        public async Task Export_WritesItemsAttachmentsAndManifestWithTheFilesHashes()
        {
            ExportProgressInfo last = null;
            var result = await Export("full", true, new SyncProgress<ExportProgressInfo>(p => last = p));

            // Two items plus three attachments make five exported files, which is why the manifest
            // rows and the final progress report both count 5.
            Assert.Equal((2, 3), (result.MessageCount, result.AttachmentCount));
            string[] items = Directory.GetFiles(Path.Combine(result.OutputFolder, "Items")).Select(File.ReadAllText).ToArray();
            Assert.Contains(items, text => text.Contains("Subject: Attach and inline") && text.Contains("Case: Export case (EX-1)"));
            Assert.Contains(items, text => text.EndsWith("\n\nI have attachments!"));
            var store = new CaseFileStore();
            // Only attachments with a StoredPath have bytes on disk, so their sorted hashes must
            // equal those of the copies found recursively under Attachments.
            var stored = _service.GetAttachments().Where(a => a.StoredPath != null).Select(a => store.ComputeSha256(a.StoredPath)).OrderBy(h => h);
            string[] copies = Directory.GetFiles(Path.Combine(result.OutputFolder, "Attachments"), "*", SearchOption.AllDirectories);
            Assert.Equal(stored, copies.Select(store.ComputeSha256).OrderBy(h => h));
            string[] rows = File.ReadAllLines(result.ManifestPath).Skip(1).ToArray();
            Assert.Equal(5, rows.Length);
            foreach (string row in rows)
            {
                // Field 0 is the file path relative to the output folder and field 4 is its
                // SHA-256, which must match the file that was written.
                string[] fields = row.Split(',').Select(f => f.Trim('"')).ToArray();
                Assert.Equal(fields[4], store.ComputeSha256(Path.Combine(result.OutputFolder, fields[0])));
            }
            Assert.Equal((5, 5), (last.Processed, last.Total));
        }

        [Fact]
        public async Task Export_WithoutAttachmentsOrWithCancelledToken_WritesNoAttachmentOrStops()
        {
            var result = await Export("items", false);
            Assert.Equal((2, 0), (result.MessageCount, result.AttachmentCount));
            Assert.False(Directory.Exists(Path.Combine(result.OutputFolder, "Attachments")));

            using (var cancellation = new CancellationTokenSource())
            {
                // SyncProgress delivers the first report before the export goes on, and that
                // report cancels the token, so exactly one item file remains and no manifest is
                // written.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Export("cancelled", true, new SyncProgress<ExportProgressInfo>(p => cancellation.Cancel()), cancellation.Token));
                Assert.Single(Directory.GetFiles(Path.Combine(_root, "cancelled", "Items")));
                Assert.False(File.Exists(Path.Combine(_root, "cancelled", "manifest.csv")));
            }
        }
    }
}
