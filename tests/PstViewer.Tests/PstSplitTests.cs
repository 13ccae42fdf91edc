/*
 * Splits the dist-list sample into parts that stay under a maximum byte size, and checks the
 * parts' item lines. Split writes each run to a folder named after its maximum, for example
 * parts2200. The tests cover a maximum below every item, one above the whole file, in-order
 * packing, and argument and cancellation checks that must leave no output behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PstViewer.Application;
using PstViewer.Domain;
using Xunit;

namespace PstViewer.Tests
{
    public sealed class PstSplitTests : WorkspaceTestBase
    {
        private Task<PstSplitResult> Split(long maximum, IProgress<IndexProgress> progress = null, CancellationToken cancellationToken = default)
        {
            return _service.SplitPstAsync(new PstSplitRequest { SourcePath = PstIndexingTests.Sample("dist-list.pst"), OutputFolder = Path.Combine(_root, "parts" + maximum), MaxPartSizeBytes = maximum }, progress, null, cancellationToken);
        }

        [Fact]
        public async Task SplitPst_BelowSmallestItem_GivesOnePartAnItemWithItsFolderAndSubject()
        {
            int last = 0;
            var result = await Split(1, new SyncProgress<IndexProgress>(p => last = Math.Max(last, p.Percent)));

            Assert.Equal(4, result.MessageCount);
            // With a maximum of 1, each of the four items gets its own part, named <source
            // name>_part<n>.pst with n counting from 1.
            Assert.Equal(Enumerable.Range(1, 4).Select(n => Path.Combine(_root, "parts1", "dist-list_part" + n + ".pst")), result.OutputFiles);
            string calendarPart = result.OutputFiles.Select(File.ReadAllText).Single(text => text.Contains("Test appointment"));
            Assert.Contains("Folder: Top of Personal Folders/Calendar", calendarPart);
            Assert.Single(calendarPart.Split('\n'), line => line.Contains("Item:"));
            // Math.Max keeps the highest percent reported, which must reach 100.
            Assert.Equal(100, last);
        }

        [Fact]
        public async Task SplitPst_AboveTheWhole_GivesOnePartWithEveryItem()
        {
            var result = await Split(long.MaxValue / 2);

            string part = File.ReadAllText(Assert.Single(result.OutputFiles));
            Assert.Equal(4, part.Split('\n').Count(line => line.Contains("Item:")));
            Assert.Contains("test dist list", part);
        }

        [Fact]
        public async Task SplitPst_FillsPartsInOrderWithinTheMaximum_AndGivesALargerItemItsOwnPart()
        {
            // In reading order the items weigh 22533, 1164, 953 and 208 bytes.
            var result = await Split(2200);

            // Field 1 of each " | "-separated item line is the item's subject.
            var parts = result.OutputFiles.Select(path => File.ReadAllLines(path).Where(line => line.Contains("Item:")).Select(line => line.Split(" | ")[1]).ToArray()).ToArray();
            // Tracing a 2200 maximum: 22533 exceeds it and gets its own part, then 1164 + 953 =
            // 2117 fits in one part. Adding 208 would make 2325, so 208 starts a third part.
            Assert.Equal(new[] { new[] { "Test appointment" }, new[] { "test dist list", "contact name 1" }, new[] { "LocalFreebusy" } }, parts);
        }

        [Fact]
        public async Task SplitPst_BlankArgumentsOrCancelledToken_StopBeforeWriting()
        {
            await Assert.ThrowsAsync<ArgumentException>(() => _service.SplitPstAsync(new PstSplitRequest { SourcePath = " ", OutputFolder = _root }, null, null, CancellationToken.None));
            // An already-cancelled token throws before writing, so the parts1 folder is never
            // created.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Split(1, cancellationToken: new CancellationToken(true)));
            Assert.False(Directory.Exists(Path.Combine(_root, "parts1")));
        }
    }
}
