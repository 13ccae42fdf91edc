using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using PstViewer.Domain;
using PstViewer.Infrastructure.Reporting;
using Xunit;

namespace PstViewer.Tests
{
    public sealed class CaseReportServiceTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "pstviewer-report-" + Guid.NewGuid().ToString("N"));
        private readonly CaseReportService _service = new CaseReportService();

        public void Dispose() { if (Directory.Exists(_folder)) Directory.Delete(_folder, true); }

        internal static CaseReportData SampleData()
        {
            var sent = new DateTime(2024, 3, 1, 10, 0, 0, DateTimeKind.Utc);
            return new CaseReportData
            {
                Case = new CaseRecord { Id = "c1", Name = "Audit case", Reference = "REF-2024-17", Owner = "Examiner", RootPath = "/cases/audit" },
                Statistics = new CaseStatistics { SourceCount = 2, FolderCount = 7, MessageCount = 3, AttachmentCount = 1, ParticipantCount = 4, BookmarkCount = 1, AttachmentSizeBytes = 1536 },
                Sources = new[]
                {
                    new PstSourceRecord { DisplayName = "first.pst", OriginalSha256 = new string('a', 64), WorkingSha256 = new string('a', 64), IndexStatus = "Indexed", MessageCount = 2 },
                    new PstSourceRecord { DisplayName = "second.pst", OriginalSha256 = new string('b', 64), WorkingSha256 = new string('b', 64), IndexStatus = "Indexed", MessageCount = 1 }
                },
                SelectedMessages = new[]
                {
                    new MessageRecord { Id = 1, Subject = "Quarterly numbers", FromAddress = "alice@example.test", ToLine = "bob@example.test", SentUtc = sent, Tags = "finance, urgent", Notes = "Said \"call me\"\nlater", IsBookmarked = true, ReviewState = ReviewState.Relevant, BodyText = "Short body" },
                    new MessageRecord { Id = 2, Subject = "Long minutes", FromName = "Carol", ReceivedUtc = sent.AddDays(1), BodyText = string.Concat(Enumerable.Repeat("minutes of the meeting ", 100)) + "TAILMARKER" },
                    new MessageRecord { Id = 3, Subject = "<b>Bold</b> & co", FromAddress = "dave@example.test", SentUtc = sent.AddDays(2) }
                },
                Attachments = new[] { new AttachmentRecord { FileName = "numbers.xlsx", SizeBytes = 1536, Sha256 = new string('c', 64), ParentSubject = "Quarterly numbers" } },
                Participants = new[] { new ParticipantSummary { EmailAddress = "alice@example.test", TotalCount = 2, FirstCommunicationUtc = sent, LastCommunicationUtc = sent.AddDays(1) } },
                Timeline = new[] { new TimelinePoint { Date = sent.Date, SentCount = 1, ReceivedCount = 1, AttachmentCount = 1 } },
                AuditEvents = new[] { new AuditEventRecord { TimestampUtc = sent, EventCode = "CASE_CREATED", Operation = "CreateCase", Details = "Created case 'Audit case'." } },
                SearchDescription = "All items",
                GeneratedUtc = sent
            };
        }

        private static string Sha256(string path) { using (var sha = SHA256.Create()) return Convert.ToHexString(sha.ComputeHash(File.ReadAllBytes(path))).ToLowerInvariant(); }

        [Fact]
        public void GeneratePdf_WritesReadablePdfWithHashOfFileOnDisk()
        {
            string path = Path.Combine(_folder, "report.pdf");
            var result = _service.GeneratePdf(path, SampleData());

            byte[] bytes = File.ReadAllBytes(path);
            Assert.Equal("%PDF", Encoding.ASCII.GetString(bytes, 0, 4));
            Assert.Equal(Sha256(path), result.Sha256);
            Assert.Equal(bytes.Length, result.SizeBytes);
        }

        [Fact]
        public void GenerateHtml_EscapesMarkupAndTruncatesOnlyPastItsLimit()
        {
            string path = Path.Combine(_folder, "report.html");
            _service.GenerateHtml(path, SampleData());

            string html = File.ReadAllText(path);
            Assert.Contains("REF-2024-17", html);
            Assert.Contains("&lt;b&gt;Bold&lt;/b&gt; &amp; co", html);
            Assert.DoesNotContain("<b>Bold</b>", html);
            Assert.Contains("Said &quot;call me&quot;<br>later", html);
            // 2,300 characters stay under the HTML limit of 20,000, so the whole body is kept.
            Assert.Contains("TAILMARKER", html);
            Assert.DoesNotContain("Body text truncated", html);

            var data = SampleData();
            data.SelectedMessages = new[] { new MessageRecord { Subject = "Huge", BodyText = new string('x', 20000) + "TAILMARKER" } };
            _service.GenerateHtml(path, data);
            html = File.ReadAllText(path);
            Assert.Contains("[Body text truncated in this report; the complete message remains in the case index.]", html);
            Assert.DoesNotContain("TAILMARKER", html);
        }

        [Fact]
        public void GenerateCsv_QuotesEveryFieldKeepsSpecialCharactersInOneFieldAndWritesFormulasAsText()
        {
            string path = Path.Combine(_folder, "items.csv");
            var messages = SampleData().SelectedMessages;
            _service.GenerateCsv(path, messages);

            string text = File.ReadAllText(path);
            Assert.StartsWith("Id,Date,Folder,Category,FromName,FromAddress,To,Cc,Subject", text);
            Assert.Contains("\"finance, urgent\",\"Said \"\"call me\"\"\nlater\"", text);
            Assert.Contains("\n\"3\",\"", text);

            // A value that starts like a formula is written as text.
            _service.GenerateCsv(path, new[] { new MessageRecord { Subject = "=1+2", FromName = "@team", Notes = "-draft" } });
            Assert.EndsWith(",\"'@team\",\"\",\"\",\"\",\"'=1+2\",\"0\",\"0\",\"NotReviewed\",\"False\",\"\",\"'-draft\"" + Environment.NewLine, File.ReadAllText(path));
        }

        [Fact]
        public void GenerateHtml_OverExistingFile_ReplacesItAndLeavesNoStagingFile()
        {
            string path = Path.Combine(_folder, "report.html");
            Directory.CreateDirectory(_folder);
            File.WriteAllText(path, "old report");

            var result = _service.GenerateHtml(path, SampleData());

            Assert.DoesNotContain("old report", File.ReadAllText(path));
            Assert.Equal(new[] { "report.html" }, Directory.GetFiles(_folder).Select(Path.GetFileName));
            Assert.Equal(Sha256(path), result.Sha256);
        }
    }
}
