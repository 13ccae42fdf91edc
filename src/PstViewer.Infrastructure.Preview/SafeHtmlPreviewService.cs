/*
 * Turns a message record into a read-only WPF FlowDocument for preview. CreateDocument reads the
 * HTML body file first and falls back to inline text or a text file. HTML is parsed with
 * HtmlAgilityPack and Sanitize strips it before rendering. AppendBlocks then maps block elements
 * to paragraphs, lists and flattened table rows, and AppendInlines maps inline formatting to WPF
 * inlines. Links are rendered as plain text and images as placeholder text. Any exception while
 * parsing or rendering throws away the partial output and shows plain text instead; all text is
 * capped at MaximumPreviewCharacters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using HtmlAgilityPack;
using PstViewer.Domain;

namespace PstViewer.Infrastructure.Preview {
    /// <summary>
    /// Callers only need a FlowDocument per message, so another renderer can stand in behind this
    /// interface.
    /// </summary>
    public interface IHtmlPreviewService { FlowDocument CreateDocument(MessageRecord message); }
    public sealed class SafeHtmlPreviewService : IHtmlPreviewService {
        /// <summary>
        /// Matched case-insensitively; Sanitize removes each matching element together with
        /// everything inside it.
        /// </summary>
        private static readonly HashSet<string> ForbiddenElements = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "script", "iframe", "object", "embed", "form", "input", "button", "textarea", "select", "option", "base", "meta", "link", "style", "svg", "math", "video", "audio", "source", "canvas" };
        /// <summary>
        /// Counts characters, not bytes: 2,097,152 of them.
        /// </summary>
        private const int MaximumPreviewCharacters = 2 * 1024 * 1024;

        public FlowDocument CreateDocument(MessageRecord message) {
            var document = NewDocument();
            // A null message gets a gray placeholder instead of an empty page.
            if (message == null) { document.Blocks.Add(new Paragraph(new Run("Select a message to preview.")) { Foreground = Brushes.Gray }); return document; }
            // Null when there is no path, no file, or the read fails.
            string html = ReadSafe(message.BodyHtmlPath);
            if (string.IsNullOrWhiteSpace(html)) {
                // Inline BodyText wins over the text file; ReadSafe has already truncated file
                // content, so Limit only matters for BodyText here.
                string plain = Limit(!string.IsNullOrWhiteSpace(message.BodyText) ? message.BodyText : ReadSafe(message.BodyTextPath));
                // Limit passes null through, so an absent body becomes an empty paragraph.
                document.Blocks.Add(new Paragraph(new Run(plain ?? string.Empty)) { TextAlignment = TextAlignment.Left });
                return document;
            }
            try {
                var htmlDoc = new HtmlDocument { OptionFixNestedTags = true, OptionAutoCloseOnEnd = true };
                htmlDoc.LoadHtml(html);
                Sanitize(htmlDoc.DocumentNode);
                // Fragments without a body element are walked from the document root.
                var body = htmlDoc.DocumentNode.SelectSingleNode("//body") ?? htmlDoc.DocumentNode;
                AppendBlocks(document, body);
                // Markup that yields no blocks, such as only line breaks or empty elements, still
                // shows its text content.
                if (document.Blocks.Count == 0) document.Blocks.Add(new Paragraph(new Run(HtmlEntity.DeEntitize(body.InnerText ?? string.Empty))));
            } catch {
                // Clearing first keeps half-built output from mixing with the fallback text.
                document.Blocks.Clear();
                // BodyText is used whenever it is non-null, even if empty; otherwise the raw HTML
                // is stripped to text.
                document.Blocks.Add(new Paragraph(new Run(Limit(message.BodyText ?? StripMarkup(html)))));
            }
            return document;
        }

        /// <summary>
        /// A NaN LineHeight leaves line height automatic.
        /// </summary>
        private static FlowDocument NewDocument() => new FlowDocument { FontFamily = new FontFamily("Segoe UI"), FontSize = 14, PagePadding = new Thickness(12), TextAlignment = TextAlignment.Left, LineHeight = double.NaN };

        private static void Sanitize(HtmlNode root) {
            // The list snapshot lets nodes be removed without changing the tree being enumerated.
            foreach (var node in root.Descendants().ToList()) {
                if (ForbiddenElements.Contains(node.Name)) { node.Remove(); continue; }
                if (!node.HasAttributes) continue;
                foreach (var attr in node.Attributes.ToList()) {
                    string name = attr.Name ?? string.Empty; string value = attr.Value ?? string.Empty;
                    // Event-handler, style, srcset and formaction attributes always go; href and
                    // src are checked by scheme; apart from alt, title, colspan and rowspan, every
                    // other attribute is removed.
                    if (name.StartsWith("on", StringComparison.OrdinalIgnoreCase) || name.Equals("style", StringComparison.OrdinalIgnoreCase) || name.Equals("srcset", StringComparison.OrdinalIgnoreCase) || name.Equals("formaction", StringComparison.OrdinalIgnoreCase)) node.Attributes.Remove(attr);
                    else if (name.Equals("href", StringComparison.OrdinalIgnoreCase) || name.Equals("src", StringComparison.OrdinalIgnoreCase)) {
                        // Decoding entities and trimming first means entity-encoded or
                        // space-padded schemes still match the prefix checks.
                        string uri = HtmlEntity.DeEntitize(value).Trim();
                        // Absolute and protocol-relative addresses are dropped, while values with
                        // other forms, such as relative paths or fragments, are kept.
                        if (uri.StartsWith("http:", StringComparison.OrdinalIgnoreCase) || uri.StartsWith("https:", StringComparison.OrdinalIgnoreCase) || uri.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase) || uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || uri.StartsWith("file:", StringComparison.OrdinalIgnoreCase) || uri.StartsWith("ftp:", StringComparison.OrdinalIgnoreCase) || uri.StartsWith("//", StringComparison.OrdinalIgnoreCase)) node.Attributes.Remove(attr);
                    } else if (!(name.Equals("alt", StringComparison.OrdinalIgnoreCase) || name.Equals("title", StringComparison.OrdinalIgnoreCase) || name.Equals("colspan", StringComparison.OrdinalIgnoreCase) || name.Equals("rowspan", StringComparison.OrdinalIgnoreCase))) node.Attributes.Remove(attr);
                }
            }
        }

        /// <summary>
        /// Recurses through container elements, so nested wrappers are flattened into one sequence
        /// of top-level blocks.
        /// </summary>
        private static void AppendBlocks(FlowDocument document, HtmlNode parent) {
            foreach (var node in parent.ChildNodes) {
                // Loose text becomes its own paragraph, and whitespace-only text is skipped.
                if (node.NodeType == HtmlNodeType.Text) { string text = CleanInlineText(node.InnerText); if (!string.IsNullOrWhiteSpace(text)) document.Blocks.Add(new Paragraph(new Run(text))); continue; }
                switch (node.Name.ToLowerInvariant()) {
                    // Between blocks a line break adds nothing, because each block already starts
                    // on a new line.
                    case "br": continue;
                    case "h1": AddParagraph(document, node, 24, FontWeights.Bold); break;
                    case "h2": AddParagraph(document, node, 21, FontWeights.Bold); break;
                    case "h3": AddParagraph(document, node, 18, FontWeights.SemiBold); break;
                    case "h4": case "h5": case "h6": AddParagraph(document, node, 16, FontWeights.SemiBold); break;
                    case "p": case "blockquote": AddParagraph(document, node, quote: node.Name.Equals("blockquote", StringComparison.OrdinalIgnoreCase)); break;
                    // A container with block children is unwrapped; one holding only inline
                    // content becomes a single paragraph.
                    case "div": case "section": case "article": case "header": case "footer": if (node.ChildNodes.Any(IsBlockNode)) AppendBlocks(document, node); else AddParagraph(document, node); break;
                    case "ul": case "ol": AddList(document, node, node.Name.Equals("ol", StringComparison.OrdinalIgnoreCase)); break;
                    case "table": AddTableAsText(document, node); break;
                    // CleanText keeps the original whitespace and line breaks, unlike the
                    // collapsing used for inline text.
                    case "pre": document.Blocks.Add(new Paragraph(new Run(CleanText(node.InnerText))) { FontFamily = new FontFamily("Consolas"), Background = Brushes.Transparent }); break;
                    // Unlisted elements, including comment nodes, follow the same rule; nodes with
                    // no inline output add nothing.
                    default: if (node.ChildNodes.Any(IsBlockNode)) AppendBlocks(document, node); else AddParagraph(document, node); break;
                }
            }
        }

        /// <summary>
        /// Decides whether a container is unwrapped or rendered as one paragraph; li and tr are not
        /// on the list.
        /// </summary>
        private static bool IsBlockNode(HtmlNode node) => node.NodeType == HtmlNodeType.Element && new[] { "p", "div", "pre", "section", "article", "blockquote", "ul", "ol", "h1", "h2", "h3", "h4", "h5", "h6", "table" }.Contains(node.Name.ToLowerInvariant());
        /// <summary>
        /// Quotes replace the default 3-unit bottom margin with an indent and gray text; a
        /// paragraph with no inlines is dropped.
        /// </summary>
        private static void AddParagraph(FlowDocument document, HtmlNode node, double? size = null, FontWeight? weight = null, bool quote = false) { var paragraph = new Paragraph { Margin = new Thickness(0, 0, 0, 3) }; if (size.HasValue) paragraph.FontSize = size.Value; if (weight.HasValue) paragraph.FontWeight = weight.Value; if (quote) { paragraph.Margin = new Thickness(18, 4, 0, 8); paragraph.Foreground = Brushes.DimGray; } AppendInlines(paragraph.Inlines, node); if (paragraph.Inlines.Count > 0) document.Blocks.Add(paragraph); }
        /// <summary>
        /// Only direct li children become items, and nested lists inside an item are flattened into
        /// its paragraph.
        /// </summary>
        private static void AddList(FlowDocument document, HtmlNode node, bool ordered) { var list = new List { MarkerStyle = ordered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc, Margin = new Thickness(18, 2, 0, 8) }; foreach (var li in node.ChildNodes.Where(n => n.Name.Equals("li", StringComparison.OrdinalIgnoreCase))) { var p = new Paragraph(); AppendInlines(p.Inlines, li); list.ListItems.Add(new ListItem(p)); } if (list.ListItems.Count > 0) document.Blocks.Add(list); }
        /// <summary>
        /// Each row with cells becomes one line of the non-empty direct td/th texts; cells "Name"
        /// and "Qty" give "Name  |  Qty".
        /// </summary>
        private static void AddTableAsText(FlowDocument document, HtmlNode table) { foreach (var row in table.Descendants("tr")) { var cells = row.ChildNodes.Where(n => n.Name.Equals("td", StringComparison.OrdinalIgnoreCase) || n.Name.Equals("th", StringComparison.OrdinalIgnoreCase)).Select(n => CleanText(n.InnerText)).Where(v => !string.IsNullOrWhiteSpace(v)).ToArray(); if (cells.Length > 0) document.Blocks.Add(new Paragraph(new Run(string.Join("  |  ", cells))) { Margin = new Thickness(0, 1, 0, 3) }); } }
        private static void AppendInlines(InlineCollection target, HtmlNode parent) { foreach (var node in parent.ChildNodes) {
            if (node.NodeType == HtmlNodeType.Text) {
                string text = CleanInlineText(node.InnerText);
                // Removes leading whitespace so text after a break does not start indented.
                if (target.LastInline is System.Windows.Documents.LineBreak) text = text.TrimStart();
                // A single-space run is kept so neighbouring inlines stay apart.
                if (!string.IsNullOrEmpty(text)) target.Add(new Run(text));
                continue;
            }
            switch (node.Name.ToLowerInvariant()) {
                case "br": AddLineBreak(target); break;
                case "strong": case "b": { var bold = new Bold(); AppendInlines(bold.Inlines, node); target.Add(bold); } break;
                case "em": case "i": { var italic = new Italic(); AppendInlines(italic.Inlines, node); target.Add(italic); } break;
                case "u": { var underline = new Underline(); AppendInlines(underline.Inlines, node); target.Add(underline); } break;
                case "code": { var code = new Span { FontFamily = new FontFamily("Consolas") }; AppendInlines(code.Inlines, node); target.Add(code); } break;
                // Links render as underlined text, never as clickable hyperlinks; href is shown
                // only when the text is empty and Sanitize kept it, otherwise the word "link".
                case "a": { string text = CleanText(node.InnerText); string href = node.GetAttributeValue("href", null); target.Add(new Run(!string.IsNullOrWhiteSpace(text) ? text : (href ?? "link")) { TextDecorations = TextDecorations.Underline }); } break;
                // With alt="logo" this shows "[logo blocked from automatic rendering]"; with no
                // alt it uses "inline image".
                case "img": { string alt = node.GetAttributeValue("alt", "inline image"); target.Add(new Run("[" + alt + " blocked from automatic rendering]")); } break;
                // Unknown inline elements, and block elements inside a paragraph, add their
                // children directly to the current collection.
                default: AppendInlines(target, node); break;
            }
        } }
        /// <summary>
        /// Reads at most one character past the cap, so Limit can detect overflow without loading a
        /// large file whole; any error yields null.
        /// </summary>
        private static string ReadSafe(string path) { try { if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null; using (var stream = new StreamReader(path)) { char[] chars = new char[MaximumPreviewCharacters + 1]; int count = stream.ReadBlock(chars, 0, chars.Length); return Limit(new string(chars, 0, count)); } } catch { return null; } }
        /// <summary>
        /// A 2,097,153-character value keeps its first 2,097,152 characters and gets the truncation
        /// notice appended.
        /// </summary>
        private static string Limit(string value) => value == null || value.Length <= MaximumPreviewCharacters ? value : value.Substring(0, MaximumPreviewCharacters) + "\n\n[Preview truncated for responsiveness]";
        /// <summary>
        /// Non-breaking spaces become ordinary spaces after entities are decoded.
        /// </summary>
        private static string CleanText(string value) => string.IsNullOrEmpty(value) ? string.Empty : HtmlEntity.DeEntitize(value).Replace('\u00A0', ' ');
        /// <summary>
        /// Collapses every whitespace run, including newlines, to one space.
        /// </summary>
        private static string CleanInlineText(string value) { string decoded = CleanText(value); return string.IsNullOrWhiteSpace(decoded) ? string.Empty : Regex.Replace(decoded, @"\s+", " "); }
        /// <summary>
        /// Consecutive breaks collapse, so "&lt;br&gt;&lt;br&gt;" adds only one LineBreak.
        /// </summary>
        private static void AddLineBreak(InlineCollection target) { if (!(target.LastInline is System.Windows.Documents.LineBreak)) target.Add(new System.Windows.Documents.LineBreak()); }
        /// <summary>
        /// Used by the error fallback; if parsing fails again, the raw markup is returned as is.
        /// </summary>
        private static string StripMarkup(string html) { try { var doc = new HtmlDocument(); doc.LoadHtml(html ?? string.Empty); return CleanText(doc.DocumentNode.InnerText); } catch { return html ?? string.Empty; } }
    }
}
