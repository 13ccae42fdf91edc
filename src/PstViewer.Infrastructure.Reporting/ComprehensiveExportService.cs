using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PstViewer.Application;
using PstViewer.Domain;

namespace PstViewer.Infrastructure.Reporting
{
    /// <summary>
    /// Writes every given item as a text file under Items/, copies the stored attachment files
    /// under Attachments/ when asked, and lists each written file with its SHA-256 in
    /// manifest.csv.
    /// </summary>
    public sealed class ComprehensiveExportService : IComprehensiveExportService
    {
        public Task<ExportSummaryResult> ExecuteExportAsync(ExportRequest request, IReadOnlyList<MessageRecord> messages, IReadOnlyList<AttachmentRecord> attachments, CaseRecord caseRecord, IProgress<ExportProgressInfo> progress, CancellationToken cancellationToken)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.OutputFolder)) throw new ArgumentException("Choose an export folder.", nameof(request));
            return Task.Run(() => Export(request, messages ?? Array.Empty<MessageRecord>(), request.IncludeAttachments ? attachments ?? Array.Empty<AttachmentRecord>() : Array.Empty<AttachmentRecord>(), caseRecord, progress, cancellationToken), cancellationToken);
        }

        private static ExportSummaryResult Export(ExportRequest request, IReadOnlyList<MessageRecord> messages, IReadOnlyList<AttachmentRecord> attachments, CaseRecord caseRecord, IProgress<ExportProgressInfo> progress, CancellationToken cancellationToken)
        {
            string root = Path.GetFullPath(request.OutputFolder);
            var manifest = new List<string> { "RelativePath,Kind,SourceId,SizeBytes,Sha256" };
            var result = new ExportSummaryResult { OutputFolder = root, ManifestPath = Path.Combine(root, "manifest.csv") };
            int total = messages.Count + attachments.Count, processed = 0;
            void Record(string path, string kind, string sourceId)
            {
                manifest.Add(string.Join(",", CaseReportService.Csv(Path.GetRelativePath(root, path)), CaseReportService.Csv(kind), CaseReportService.Csv(sourceId), CaseReportService.Csv(new FileInfo(path).Length.ToString(CultureInfo.InvariantCulture)), CaseReportService.Csv(CaseReportService.Hash(path))));
                progress?.Report(new ExportProgressInfo { Processed = ++processed, Total = total });
            }

            Directory.CreateDirectory(Path.Combine(root, "Items"));
            foreach (var message in messages)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string path = Path.Combine(root, "Items", message.Id.ToString(CultureInfo.InvariantCulture) + "_" + SafeName(message.Subject ?? "No subject") + ".txt");
                File.WriteAllText(path, ItemText(message, caseRecord), new UTF8Encoding(false));
                Record(path, "Item", message.SourceId);
                result.MessageCount++;
            }
            foreach (var attachment in attachments)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(attachment.StoredPath) || !File.Exists(attachment.StoredPath)) { total--; continue; }
                string folder = Directory.CreateDirectory(Path.Combine(root, "Attachments", attachment.MessageId.ToString(CultureInfo.InvariantCulture))).FullName;
                string path = Path.Combine(folder, attachment.Id.ToString(CultureInfo.InvariantCulture) + "_" + SafeName(attachment.FileName ?? "attachment"));
                File.Copy(attachment.StoredPath, path, true);
                Record(path, "Attachment", null);
                result.AttachmentCount++;
            }
            File.WriteAllLines(result.ManifestPath, manifest, new UTF8Encoding(true));
            return result;
        }

        private static string ItemText(MessageRecord message, CaseRecord caseRecord)
        {
            var text = new StringBuilder();
            text.AppendLine("Case: " + caseRecord?.Name + (string.IsNullOrWhiteSpace(caseRecord?.Reference) ? string.Empty : " (" + caseRecord.Reference + ")"));
            text.AppendLine("Subject: " + message.Subject);
            text.AppendLine("From: " + message.FromName + (string.IsNullOrWhiteSpace(message.FromAddress) ? string.Empty : " <" + message.FromAddress + ">"));
            text.AppendLine("To: " + message.ToLine);
            text.AppendLine("Cc: " + message.CcLine);
            text.AppendLine("Sent: " + message.SentUtc?.ToString("o"));
            text.AppendLine("Received: " + message.ReceivedUtc?.ToString("o"));
            text.AppendLine("Folder: " + message.FolderPath);
            text.AppendLine("Category: " + message.Category + " (" + message.ItemClass + ")");
            text.AppendLine("Attachments: " + message.AttachmentCount);
            text.AppendLine();
            string body = message.BodyText;
            if (string.IsNullOrEmpty(body) && !string.IsNullOrWhiteSpace(message.BodyTextPath) && File.Exists(message.BodyTextPath)) body = File.ReadAllText(message.BodyTextPath);
            return text.Append(body).ToString();
        }

        private static string SafeName(string value)
        {
            string safe = string.Concat(value.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) || ch == '\\' || ch == ':' || char.IsControl(ch) ? '_' : ch)).Trim();
            return safe.Length > 80 ? safe.Substring(0, 80) : safe;
        }
    }
}
