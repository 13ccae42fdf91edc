// STAND-IN: no package served here writes PST files, and a real PST writer would outgrow all its
// callers. This plain stand-in writes a split part's folders and items as readable text into the
// part's .pst file name; the file is not an Outlook PST. Only what PstSplitService calls is here.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PstViewer.Contracts;

namespace PstViewer.Stubs.PstWriter
{
    public static class PstPartWriter
    {
        /// <summary>
        /// Writes each folder that holds one of the part's items, then its items: class, subject,
        /// sender, date and size.
        /// </summary>
        public static void Write(string path, IReadOnlyList<FolderDto> folders, IReadOnlyList<MessageDto> messages)
        {
            var text = new StringBuilder("# PST part written by the stand-in PST writer (readable text, not an Outlook PST)").AppendLine();
            foreach (var group in messages.GroupBy(m => m.FolderKey))
            {
                var folder = folders.FirstOrDefault(f => f.LocalKey == group.Key);
                text.AppendLine("Folder: " + (folder?.FolderPath ?? group.First().FolderPath));
                foreach (var message in group)
                    text.AppendLine("  Item: " + message.ItemClass + " | " + message.Subject + " | " + (message.FromAddress ?? message.FromName) + " | " + (message.ReceivedUtc ?? message.SentUtc)?.ToString("o") + " | " + message.SizeBytes + " bytes");
            }
            File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
        }
    }
}
