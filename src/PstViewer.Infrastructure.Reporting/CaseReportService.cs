/*
 * Builds a case report from one CaseReportData in two formats, PDF through MigraDocCore and HTML
 * through a StringBuilder, and also exports a message list as CSV. Each public method hands
 * AtomicExport a delegate that writes the whole file to a temporary staging path. AtomicExport
 * then moves or swaps that file into the destination and returns its full path, SHA-256, size and
 * creation time. The PDF and HTML builders do not fail on a null data object or null lists;
 * missing values become empty text or empty sections. Both builders pass message bodies through
 * CleanReportText and then LimitReportText.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PstViewer.Application;
using PstViewer.Domain;

namespace PstViewer.Infrastructure.Reporting
{
    /// <summary>
    /// Has no fields, and every helper is static, so one instance can run several exports at once;
    /// each export works only on its own staging file.
    /// </summary>
    public sealed class CaseReportService : ICaseReportService
    {
        /// <summary>
        /// The document is fully built and rendered in memory before anything is written. If
        /// rendering or saving throws, AtomicExport deletes the staging file and leaves an existing
        /// destination file as it was.
        /// </summary>
        public ExportResult GeneratePdf(string outputPath, CaseReportData data)
        {
            return AtomicExport(outputPath, stagingPath =>
            {
                Document document = BuildPdfDocument(data);
                // RenderDocument creates the renderer's PdfDocument, so it must run before
                // PdfDocument.Save.
                PdfDocumentRenderer renderer = new PdfDocumentRenderer();
                renderer.Document = document;
                renderer.RenderDocument();
                renderer.PdfDocument.Save(stagingPath);
            });
        }

        /// <summary>
        /// The whole HTML text is built in memory first, so a failure in BuildHtml happens before
        /// any file is written.
        /// </summary>
        public ExportResult GenerateHtml(string outputPath, CaseReportData data)
        {
            return AtomicExport(outputPath, stagingPath =>
                File.WriteAllText(stagingPath, BuildHtml(data), new UTF8Encoding(false)));
        }

        /// <summary>
        /// A null message list produces a file that holds only the header line.
        /// </summary>
        public ExportResult GenerateCsv(string outputPath, IReadOnlyList<MessageRecord> messages)
        {
            return AtomicExport(outputPath, stagingPath =>
            {
                // The CSV is written with a byte-order mark, while GenerateHtml writes the HTML
                // without one. Spreadsheet tools use the mark to detect UTF-8.
                using (StreamWriter writer = new StreamWriter(stagingPath, false, new UTF8Encoding(true)))
                {
                    // The order of these 15 header names must match the order of the Csv calls
                    // below, or values will land under the wrong column.
                    writer.WriteLine("Id,Date,Folder,Category,FromName,FromAddress,To,Cc,Subject,Attachments,SizeBytes,ReviewState,Bookmarked,Tags,Notes");
                    // The Date column uses ReceivedUtc and falls back to SentUtc, in round-trip
                    // "o" format. If both are null it becomes an empty quoted field. The two
                    // booleans are written as "True" or "False".
                    foreach (MessageRecord message in messages ?? Array.Empty<MessageRecord>())
                        writer.WriteLine(string.Join(",",
                            Csv(message.Id.ToString(CultureInfo.InvariantCulture)),
                            Csv((message.ReceivedUtc ?? message.SentUtc)?.ToString("o")),
                            Csv(message.FolderPath), Csv(message.Category), Csv(message.FromName),
                            Csv(message.FromAddress), Csv(message.ToLine), Csv(message.CcLine),
                            Csv(message.Subject), Csv(message.AttachmentCount.ToString(CultureInfo.InvariantCulture)),
                            Csv(message.SizeBytes.ToString(CultureInfo.InvariantCulture)),
                            Csv(message.ReviewState.ToString()), Csv(message.IsBookmarked.ToString()),
                            Csv(message.Tags), Csv(message.Notes)));
                }
            });
        }

        /// <summary>
        /// Adds the sections in a fixed order, each with a Heading2 title. Some lists are capped:
        /// 1000 attachments, 100 participants and 500 audit events. Sources, timeline points and
        /// selected messages are not capped.
        /// </summary>
        private static Document BuildPdfDocument(CaseReportData data)
        {
            Document document = new Document();
            // A missing case or reference gives the title "PST Viewer Pro+ Case Report - Case".
            document.Info.Title = "PST Viewer Pro+ Case Report - " + (data?.Case?.Reference ?? "Case");
            document.Info.Author = "PST Viewer Pro+";

            // "Normal", "Heading1" and "Heading2" are MigraDoc's predefined styles, so changing
            // them here affects every paragraph that uses them.
            Styles styles = document.Styles;
            styles["Normal"].Font.Name = "Segoe UI";
            styles["Normal"].Font.Size = 9;
            styles["Heading1"].Font.Name = "Segoe UI";
            styles["Heading1"].Font.Size = 20;
            styles["Heading1"].Font.Bold = true;
            styles["Heading2"].Font.Name = "Segoe UI";
            styles["Heading2"].Font.Size = 14;
            styles["Heading2"].Font.Bold = true;

            Section section = document.AddSection();
            section.PageSetup.TopMargin = Unit.FromCentimeter(1.5);
            section.PageSetup.BottomMargin = Unit.FromCentimeter(1.5);
            section.PageSetup.LeftMargin = Unit.FromCentimeter(1.6);
            section.PageSetup.RightMargin = Unit.FromCentimeter(1.6);
            Paragraph title = section.AddParagraph("PST Viewer Pro+ Case Report", "Heading1");
            title.Format.SpaceAfter = Unit.FromCentimeter(0.3);
            // Falls back to the current time only when no value comes through data. No culture is
            // passed, so the month name follows the current culture.
            section.AddParagraph("Generated locally on " + (data?.GeneratedUtc ?? DateTime.UtcNow).ToLocalTime().ToString("dd MMMM yyyy HH:mm:ss"));
            section.AddParagraph("Offline report generated from the PST Viewer Pro+ case index. This report is not a forensic certification.");

            AddHeading(section, "Case Summary");
            AddKeyValueTable(section,
                Pair("Reference", data?.Case?.Reference),
                Pair("Case name", data?.Case?.Name),
                Pair("Owner", data?.Case?.Owner),
                Pair("Description", data?.Case?.Description),
                Pair("Created", data?.Case?.CreatedUtc.ToLocalTime().ToString("dd MMM yyyy HH:mm")),
                Pair("Case folder", data?.Case?.RootPath));

            AddHeading(section, "Statistics");
            // A missing statistics object is replaced by a default instance, so every count row is
            // still printed.
            CaseStatistics statistics = data?.Statistics ?? new CaseStatistics();
            AddKeyValueTable(section,
                Pair("PST sources", statistics.SourceCount.ToString()),
                Pair("Folders", statistics.FolderCount.ToString()),
                Pair("Messages/items", statistics.MessageCount.ToString()),
                Pair("Attachments", statistics.AttachmentCount.ToString()),
                Pair("Participants", statistics.ParticipantCount.ToString()),
                Pair("Bookmarks", statistics.BookmarkCount.ToString()),
                Pair("Attachment volume", statistics.AttachmentSizeDisplay));

            AddHeading(section, "Source Manifest");
            // The column widths add up to 16 cm, the same total as the key-value tables.
            Table sourceTable = NewTable(section, new[] { "Source", "Original SHA-256", "Working SHA-256", "Status", "Items" }, new[] { 2.8, 5.0, 5.0, 2.0, 1.2 });
            foreach (PstSourceRecord source in data?.Sources ?? Array.Empty<PstSourceRecord>())
                AddRow(sourceTable, source.DisplayName, BreakHash(source.OriginalSha256), BreakHash(source.WorkingSha256), source.IndexStatus, source.MessageCount.ToString());

            AddHeading(section, "Search / Selection");
            // The PDF substitutes a placeholder sentence for a blank description. BuildHtml prints
            // an empty paragraph instead.
            section.AddParagraph(string.IsNullOrWhiteSpace(data?.SearchDescription) ? "No specific search description was supplied." : data.SearchDescription);

            AddHeading(section, "Selected Messages");
            IReadOnlyList<MessageRecord> messages = data?.SelectedMessages ?? Array.Empty<MessageRecord>();
            // The count covers every selected message, and all of them are rendered below.
            section.AddParagraph(messages.Count.ToString(CultureInfo.InvariantCulture) + " selected message(s) included.");
            foreach (MessageRecord message in messages)
            {
                // Each message becomes one paragraph held together by line breaks, with 8 pt of
                // space above it.
                Paragraph paragraph = section.AddParagraph();
                paragraph.Format.SpaceBefore = Unit.FromPoint(8);
                paragraph.AddFormattedText(message.Subject ?? "(No subject)", TextFormat.Bold);
                paragraph.AddLineBreak();
                // From shows the address when there is one, otherwise the name, otherwise nothing.
                paragraph.AddText("Date: " + message.DateDisplay + " | From: " + (message.FromAddress ?? message.FromName ?? "") + " | Folder: " + message.FolderPath);
                paragraph.AddLineBreak();
                paragraph.AddText("To: " + message.ToLine + " | Review: " + message.ReviewState + (message.IsBookmarked ? " | Bookmarked" : ""));
                if (!string.IsNullOrWhiteSpace(message.Tags))
                {
                    paragraph.AddLineBreak();
                    paragraph.AddText("Tags: " + message.Tags);
                }
                if (!string.IsNullOrWhiteSpace(message.Notes))
                {
                    paragraph.AddLineBreak();
                    paragraph.AddText("Notes: " + message.Notes);
                }
                // The body is cleaned, then cut at 1600 characters. For example, a 2500-character
                // body becomes its first 1600 characters, a line break and the truncation notice.
                string body = LimitReportText(CleanReportText(message.BodyText), 1600);
                if (body.Length > 4000)
                    body = body.Substring(0, 4000) + "…";
                // A body that is empty after cleaning adds no extra line.
                if (!string.IsNullOrWhiteSpace(body))
                {
                    paragraph.AddLineBreak();
                    paragraph.AddText(body);
                }
            }

            AddHeading(section, "Attachment Manifest");
            Table attachmentTable = NewTable(section, new[] { "File", "Size", "SHA-256", "Parent subject" }, new[] { 4, 1.7, 6, 5d });
            // Only the first 1000 attachments are listed, in the order they are supplied.
            foreach (AttachmentRecord attachment in (data?.Attachments ?? Array.Empty<AttachmentRecord>()).Take(1000))
                AddRow(attachmentTable, attachment.FileName, attachment.SizeDisplay, BreakHash(attachment.Sha256), attachment.ParentSubject);

            AddHeading(section, "Top Participants");
            Table participantTable = NewTable(section, new[] { "Address", "Occurrences", "First", "Last" }, new[] { 7, 2, 3d, 3d });
            // Only the first 100 participants are listed, in the order they are supplied; this
            // code does no sorting.
            foreach (ParticipantSummary participant in (data?.Participants ?? Array.Empty<ParticipantSummary>()).Take(100))
                AddRow(participantTable, participant.EmailAddress, participant.TotalCount.ToString(), participant.FirstCommunicationDisplay, participant.LastCommunicationDisplay);

            AddHeading(section, "Communication Timeline");
            Table timelineTable = NewTable(section, new[] { "Date", "Sent", "Received", "Attachments" }, new[] { 5, 3d, 3d, 3d });
            foreach (TimelinePoint point in data?.Timeline ?? Array.Empty<TimelinePoint>())
                AddRow(timelineTable, point.DateDisplay, point.SentCount.ToString(), point.ReceivedCount.ToString(), point.AttachmentCount.ToString());

            AddHeading(section, "Audit Events");
            // Each audit event becomes a plain paragraph joined with " | " instead of a table row;
            // only the first 500 are printed.
            foreach (AuditEventRecord audit in (data?.AuditEvents ?? Array.Empty<AuditEventRecord>()).Take(500))
                section.AddParagraph(audit.TimestampDisplay + " | " + audit.EventCode + " | " + audit.Operation + " | " + audit.Details);

            // The footer is attached to the section's primary footer, so it prints on every page
            // with the current page number.
            Paragraph footer = section.Footers.Primary.AddParagraph();
            footer.Format.Alignment = ParagraphAlignment.Center;
            footer.AddText("PST Viewer Pro+ - local offline case report | Page ");
            footer.AddPageField();
            return document;
        }

        /// <summary>
        /// Adds a Heading2 paragraph with fixed space above and below it.
        /// </summary>
        private static void AddHeading(Section section, string text)
        {
            Paragraph paragraph = section.AddParagraph(text, "Heading2");
            paragraph.Format.SpaceBefore = Unit.FromCentimeter(0.4);
            paragraph.Format.SpaceAfter = Unit.FromCentimeter(0.15);
        }

        /// <summary>
        /// Builds a two-column Field/Value table with one row per pair, in the order the pairs are
        /// passed. Pair has already turned null values into empty strings.
        /// </summary>
        private static void AddKeyValueTable(Section section, params KeyValuePair<string, string>[] values)
        {
            Table table = NewTable(section, new[] { "Field", "Value" }, new[] { 4d, 12d });
            foreach (KeyValuePair<string, string> item in values)
                AddRow(table, item.Key, item.Value);
        }

        /// <summary>
        /// The number of columns comes from widthsCm. headers must not be longer than widthsCm,
        /// because header.Cells[i] only exists for columns that were added. HeadingFormat makes
        /// MigraDoc repeat the header row at the top of each page that the table spans.
        /// </summary>
        private static Table NewTable(Section section, string[] headers, double[] widthsCm)
        {
            Table table = section.AddTable();
            table.Borders.Width = 0.3;
            table.Format.Font.Size = 8;
            for (int i = 0; i < widthsCm.Length; i++)
                table.AddColumn(Unit.FromCentimeter(widthsCm[i]));
            Row header = table.AddRow();
            header.HeadingFormat = true;
            header.Shading.Color = Colors.LightGray;
            for (int i = 0; i < headers.Length; i++)
                header.Cells[i].AddParagraph(headers[i]).Format.Font.Bold = true;
            return table;
        }

        /// <summary>
        /// Extra values beyond the column count are dropped, missing values leave their cells
        /// empty, and null values become empty paragraphs.
        /// </summary>
        private static void AddRow(Table table, params string[] values)
        {
            Row row = table.AddRow();
            for (int i = 0; i < table.Columns.Count && i < values.Length; i++)
                row.Cells[i].AddParagraph(values[i] ?? string.Empty);
        }

        /// <summary>
        /// Turns a null value into an empty string, so AddRow always gets text.
        /// </summary>
        private static KeyValuePair<string, string> Pair(string key, string value) { return new KeyValuePair<string, string>(key, value ?? string.Empty); }
        /// <summary>
        /// Embedded in the HTML head. BuildHtml uses the classes meta, warning, message and mono.
        /// </summary>
        private const string ReportStyles = "body{font-family:Segoe UI,Arial,sans-serif;margin:32px;color:#172033}h1,h2{color:#154b8b}table{border-collapse:collapse;width:100%;margin-bottom:24px}th,td{border:1px solid #ccd5e0;padding:7px;text-align:left;vertical-align:top}th{background:#edf3fa}.meta{color:#5d6a78}.warning{padding:10px;background:#fff7db;border:1px solid #e3c45c}.message{border:1px solid #d9e0e8;padding:12px;margin:10px 0}.mono{font-family:Consolas,monospace;font-size:12px}";

        /// <summary>
        /// Has the same sections as the PDF, with these differences: no Created row, no attachment
        /// volume, higher caps (5000 attachments, 1000 participants, 5000 audit events) and a
        /// 20000-character body limit. Every string from data passes through H; integer counts are
        /// appended directly.
        /// </summary>
        private static string BuildHtml(CaseReportData data)
        {
            StringBuilder html = new StringBuilder();
            html.Append("<!doctype html><html><head><meta charset='utf-8'><title>PST Viewer Pro+ Case Report</title>");
            html.Append("<style>").Append(ReportStyles).Append("</style>");
            html.Append("</head><body>");
            // The timestamp falls back and is formatted the same way as in the PDF, and is then
            // HTML-encoded.
            html.Append("<h1>PST Viewer Pro+ Case Report</h1><p class='meta'>Generated locally: ").Append(H((data?.GeneratedUtc ?? DateTime.UtcNow).ToLocalTime().ToString("dd MMMM yyyy HH:mm:ss"))).Append("</p>");
            html.Append("<p class='warning'>This evidence-aware report improves traceability but is not a forensic certification.</p>");
            html.Append("<h2>Case Summary</h2><table>");
            HtmlRow(html, "Reference", data?.Case?.Reference);
            HtmlRow(html, "Case name", data?.Case?.Name);
            HtmlRow(html, "Owner", data?.Case?.Owner);
            HtmlRow(html, "Description", data?.Case?.Description);
            HtmlRow(html, "Case folder", data?.Case?.RootPath);
            html.Append("</table>");
            CaseStatistics statistics = data?.Statistics ?? new CaseStatistics();
            html.Append("<h2>Statistics</h2><table>");
            HtmlRow(html, "Sources", statistics.SourceCount.ToString());
            HtmlRow(html, "Folders", statistics.FolderCount.ToString());
            HtmlRow(html, "Messages/items", statistics.MessageCount.ToString());
            HtmlRow(html, "Attachments", statistics.AttachmentCount.ToString());
            HtmlRow(html, "Participants", statistics.ParticipantCount.ToString());
            HtmlRow(html, "Bookmarks", statistics.BookmarkCount.ToString());
            html.Append("</table>");
            html.Append("<h2>Source Manifest</h2><table><tr><th>Source</th><th>Original SHA-256</th><th>Working SHA-256</th><th>Status</th><th>Items</th></tr>");
            foreach (PstSourceRecord source in data?.Sources ?? Array.Empty<PstSourceRecord>())
                html.Append("<tr><td>").Append(H(source.DisplayName)).Append("</td><td class='mono'>").Append(H(source.OriginalSha256)).Append("</td><td class='mono'>").Append(H(source.WorkingSha256)).Append("</td><td>").Append(H(source.IndexStatus)).Append("</td><td>").Append(source.MessageCount).Append("</td></tr>");
            IReadOnlyList<MessageRecord> messages = data?.SelectedMessages ?? Array.Empty<MessageRecord>();
            html.Append("</table><h2>Search / Selection</h2><p>").Append(H(data?.SearchDescription)).Append("</p>");
            html.Append("<h2>Selected Messages</h2><p>").Append(messages.Count).Append(" selected message(s) included.</p>");
            foreach (MessageRecord message in messages)
            {
                html.Append("<div class='message'><strong>").Append(H(message.Subject ?? "(No subject)")).Append("</strong><br>");
                // The sender shows FromAddress when present, otherwise FromName; H turns a null
                // into empty text.
                html.Append("<span class='meta'>").Append(H(message.DateDisplay)).Append(" | ").Append(H(message.FromAddress ?? message.FromName)).Append(" | ").Append(H(message.FolderPath)).Append("</span><br>");
                html.Append("<span class='meta'>To: ").Append(H(message.ToLine)).Append(" | Review: ").Append(H(message.ReviewState.ToString())).Append(message.IsBookmarked ? " | Bookmarked" : string.Empty).Append("</span>");
                if (!string.IsNullOrWhiteSpace(message.Tags))
                    html.Append("<br><span class='meta'>Tags: ").Append(H(message.Tags)).Append("</span>");
                if (!string.IsNullOrWhiteSpace(message.Notes))
                    html.Append("<br><span class='meta'>Notes: ").Append(H(message.Notes)).Append("</span>");
                // The body is cleaned, cut at 20000 characters and then encoded. H turns its line
                // breaks, including the one before the truncation notice, into <br>.
                html.Append("<p>").Append(H(LimitReportText(CleanReportText(message.BodyText), 20000))).Append("</p></div>");
            }
            html.Append("<h2>Attachment Manifest</h2><table><tr><th>File</th><th>Size</th><th>SHA-256</th><th>Parent</th></tr>");
            foreach (AttachmentRecord attachment in (data?.Attachments ?? Array.Empty<AttachmentRecord>()).Take(5000))
                html.Append("<tr><td>").Append(H(attachment.FileName)).Append("</td><td>").Append(H(attachment.SizeDisplay)).Append("</td><td class='mono'>").Append(H(attachment.Sha256)).Append("</td><td>").Append(H(attachment.ParentSubject)).Append("</td></tr>");
            html.Append("</table><h2>Top Participants</h2><table><tr><th>Email</th><th>Occurrences</th><th>First</th><th>Last</th></tr>");
            foreach (ParticipantSummary participant in (data?.Participants ?? Array.Empty<ParticipantSummary>()).Take(1000))
                html.Append("<tr><td>").Append(H(participant.EmailAddress)).Append("</td><td>").Append(participant.TotalCount).Append("</td><td>").Append(H(participant.FirstCommunicationDisplay)).Append("</td><td>").Append(H(participant.LastCommunicationDisplay)).Append("</td></tr>");
            html.Append("</table><h2>Communication Timeline</h2><table><tr><th>Date</th><th>Sent</th><th>Received</th><th>Attachments</th></tr>");
            foreach (TimelinePoint point in data?.Timeline ?? Array.Empty<TimelinePoint>())
                html.Append("<tr><td>").Append(H(point.DateDisplay)).Append("</td><td>").Append(point.SentCount).Append("</td><td>").Append(point.ReceivedCount).Append("</td><td>").Append(point.AttachmentCount).Append("</td></tr>");
            html.Append("</table><h2>Audit Events</h2><table><tr><th>Time</th><th>Code</th><th>Operation</th><th>Details</th></tr>");
            foreach (AuditEventRecord audit in (data?.AuditEvents ?? Array.Empty<AuditEventRecord>()).Take(5000))
                html.Append("<tr><td>").Append(H(audit.TimestampDisplay)).Append("</td><td>").Append(H(audit.EventCode)).Append("</td><td>").Append(H(audit.Operation)).Append("</td><td>").Append(H(audit.Details)).Append("</td></tr>");
            html.Append("</table></body></html>");
            return html.ToString();
        }

        /// <summary>
        /// Writes the key as a header cell and the value as a data cell, both encoded, so a null
        /// value gives an empty cell.
        /// </summary>
        private static void HtmlRow(StringBuilder sb, string key, string value) { sb.Append("<tr><th>").Append(H(key)).Append("</th><td>").Append(H(value)).Append("</td></tr>"); }
        /// <summary>
        /// Null or empty input is returned unchanged, even null. Both callers here first pass the
        /// text through CleanReportText, which never returns null. For example, 25000 characters
        /// with a limit of 20000 give the first 20000 characters, a line break and the notice.
        /// </summary>
        private static string LimitReportText(string value, int maximumCharacters)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maximumCharacters)
                return value;
            return value.Substring(0, maximumCharacters) + Environment.NewLine + "[Body text truncated in this report; the complete message remains in the case index.]";
        }

        /// <summary>
        /// Splits the value into 16-character lines, with a shorter last line. There are (length +
        /// 15) / 16 pieces: 64 characters give 4 lines, and 20 characters give a 16-character line
        /// and a 4-character line. Blank input gives an empty string.
        /// </summary>
        private static string BreakHash(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;
            return string.Join(Environment.NewLine, Enumerable.Range(0, (value.Length + 15) / 16)
                .Select(index => value.Substring(index * 16, Math.Min(16, value.Length - index * 16))));
        }

        private static string CleanReportText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;
            // Removes every control character except carriage return, line feed and tab, so the
            // remaining text keeps its line layout.
            string clean = new string(value.Where(ch => ch == '\r' || ch == '\n' || ch == '\t' || !char.IsControl(ch)).ToArray());
            // Three or more line breaks in a row, with only tabs or spaces between the first
            // three, become one blank line. For example "a\n\n\n\nb" becomes "a", two
            // Environment.NewLine, then "b". Spaces at both ends are then trimmed.
            return Regex.Replace(clean, @"(?:\r?\n)[\t ]*(?:\r?\n)[\t ]*(?:\r?\n)+", Environment.NewLine + Environment.NewLine).Trim();
        }

        /// <summary>
        /// Encodes first and then inserts &lt;br&gt;, so the tags are not escaped. "\r\n" is
        /// replaced before "\n" so a Windows line break gives one &lt;br&gt;, not two. A lone "\r"
        /// is left as it is.
        /// </summary>
        private static string H(string value) { return WebUtility.HtmlEncode(value ?? string.Empty).Replace("\r\n", "<br>").Replace("\n", "<br>"); }
        /// <summary>
        /// Every field is quoted and inner quotes are doubled, so commas, quotes and line breaks in
        /// a value stay inside one CSV field. Null becomes an empty quoted field. A value that
        /// starts with =, +, -, @, a tab or a carriage return gets a leading apostrophe, so a
        /// spreadsheet shows it as text instead of evaluating it as a formula.
        /// </summary>
        internal static string Csv(string value) { value = value ?? string.Empty; return "\"" + (value.Length > 0 && "=+-@\t\r".IndexOf(value[0]) >= 0 ? "'" : "") + value.Replace("\"", "\"\"") + "\""; }

        /// <summary>
        /// Any failure inside writer or during the swap deletes the staging file and rethrows the
        /// original exception. An existing destination file is only changed after writer has
        /// finished.
        /// </summary>
        private static ExportResult AtomicExport(string outputPath, Action<string> writer)
        {
            if (string.IsNullOrWhiteSpace(outputPath))
                throw new ArgumentNullException(nameof(outputPath));
            outputPath = ExportPaths.BindExportFile(outputPath);
            string destination = Path.GetFullPath(outputPath);
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            // The staging file sits next to the destination in the same folder, and the 32-digit
            // GUID suffix keeps staging names apart when several exports target the same path.
            string staging = destination + ".staging-" + Guid.NewGuid().ToString("N");
            try
            {
                writer(staging);
                if (File.Exists(destination))
                {
                    // Any older ".previous" file is removed before the swap and the new one after
                    // it, so a successful export leaves no backup behind.
                    string backup = destination + ".previous";
                    try
                    {
                        if (File.Exists(backup)) File.Delete(backup);
                        // The final true makes File.Replace ignore errors when it merges file
                        // metadata.
                        File.Replace(staging, destination, backup, true);
                        if (File.Exists(backup)) File.Delete(backup);
                    }
                    catch (PlatformNotSupportedException)
                    {
                        // This path runs where File.Replace is not supported. It copies the old
                        // file to ".previous", deletes the destination and moves the staging file
                        // in. If the move fails, the outer catch removes the staging file and the
                        // ".previous" copy stays on disk.
                        File.Copy(destination, backup, true);
                        File.Delete(destination);
                        File.Move(staging, destination);
                        if (File.Exists(backup)) File.Delete(backup);
                    }
                }
                else File.Move(staging, destination);
                // The hash and size are read back from the file at the destination after the move,
                // not from the staging file.
                return new ExportResult { OutputPath = destination, Sha256 = Hash(destination), SizeBytes = new FileInfo(destination).Length, CreatedUtc = DateTime.UtcNow };
            }
            catch
            {
                try { if (File.Exists(staging)) File.Delete(staging); }
                catch (Exception cleanupException) { Trace.WriteLine(cleanupException); }
                throw;
            }
        }

        /// <summary>
        /// Streams the file through SHA-256 and returns the digest as 64 lowercase hex characters.
        /// </summary>
        internal static string Hash(string path) { using (var sha = SHA256.Create()) using (var stream = File.OpenRead(path)) return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2"))); }
    }
}
