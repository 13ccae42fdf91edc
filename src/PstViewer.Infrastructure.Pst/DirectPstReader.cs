/*
 * Indexes one PST by walking it through the native library. IndexStoreAsync opens the working copy
 * and counts every item up front for progress. Walk then visits each folder depth first, reading
 * its items before its subfolders. Folder and item records collect in Walk's two lists and go to
 * the caller's callbacks in batches; each hand-off is the only place where pausing and
 * cancellation take effect. Bodies and attachment bytes are written to disk as each item is read,
 * so those files exist before the item's record reaches the caller. Every native handle is freed
 * in a finally block as soon as its folder, item or attachment is done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PstViewer.Application;
using PstViewer.Contracts;
using PstViewer.Domain;

namespace PstViewer.Infrastructure.Pst
{
    /// <summary>
    /// Reads a PST in this process through libpff: folders from the root folder down, each item
    /// with its recipients, and bodies and attachment bytes saved under the case root.
    /// </summary>
    public sealed class DirectPstReader : IMailStoreReader
    {
        private readonly IDiagnosticLogger _logger;

        public DirectPstReader(IDiagnosticLogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public ReaderEnvironmentStatus DetectEnvironment()
        {
            try
            {
                // Calling the version function is the probe: if the shared library or the entry
                // point cannot be loaded, the call throws, and the catch reports the reader as
                // unavailable instead of letting the exception escape.
                return new ReaderEnvironmentStatus { IsAvailable = true, Description = "PST reader ready (libpff " + Marshal.PtrToStringUTF8(LibPff.libpff_get_version()) + ")." };
            }
            catch (Exception exception) when (exception is DllNotFoundException || exception is EntryPointNotFoundException || exception is BadImageFormatException)
            {
                return new ReaderEnvironmentStatus { IsAvailable = false, Description = "PST reader unavailable: libpff1 could not be loaded (" + exception.Message + ")." };
            }
        }

        public async Task<IndexResult> IndexStoreAsync(IndexStoreRequest request, Func<IReadOnlyList<FolderDto>, Task> folderBatch, Func<IReadOnlyList<MessageDto>, Task> messageBatch, IProgress<IndexProgress> progress, ManualResetEventSlim pauseGate, CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // Both handles start at zero, so Close can be called whichever open step failed; it
            // skips handles that are still zero.
            IntPtr file = IntPtr.Zero, root = IntPtr.Zero;
            try
            {
                LibPff.Check(LibPff.libpff_file_initialize(out file, out IntPtr error), error);
                // The path is passed as UTF-8 bytes with an explicit terminating NUL, because the
                // native call takes a C string.
                LibPff.Check(LibPff.libpff_file_open(file, Encoding.UTF8.GetBytes(request.WorkingPstPath + "\0"), LibPff.OpenRead, out error), error);
                LibPff.Check(LibPff.libpff_file_get_root_folder(file, out root, out error), error);
            }
            catch (Exception exception) when (exception is IOException || exception is DllNotFoundException)
            {
                // Open failures come back as an unsuccessful result rather than an exception. Only
                // IOException, which Check throws, and a missing library are caught here.
                _logger.Warning("PST_OPEN_FAILED", "IndexStore", exception.Message);
                Close(ref file, ref root);
                return new IndexResult { Success = false, Message = "The PST file could not be opened: " + exception.Message };
            }

            var walk = new Walk(request, folderBatch, messageBatch, progress, pauseGate, cancellationToken);
            try
            {
                // A full pre-pass counts every item so that progress can be given as a percentage;
                // the walk then visits the tree a second time.
                walk.Total = CountMessages(root);
                await walk.Folder(root, null, string.Empty, true).ConfigureAwait(false);
                // The final flush hands over whatever is left below batch size and skips its own
                // progress report; the 100 percent report below takes its place.
                await walk.Flush(true).ConfigureAwait(false);
                progress?.Report(new IndexProgress { Phase = "Indexing", Percent = 100, Message = "Indexed " + walk.Result.MessageCount + " item(s)." });
                walk.Result.Success = true;
                walk.Result.Message = "Indexed " + walk.Result.FolderCount + " folder(s), " + walk.Result.MessageCount + " item(s) and " + walk.Result.AttachmentCount + " attachment(s)" + (walk.Result.ErrorCount > 0 ? "; " + walk.Result.ErrorCount + " item(s) could not be read." : ".");
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // The filter means only cancellation requested through this token counts as a
                // cancelled run. Counts reached so far stay in the result, and batches already
                // flushed stay with the caller.
                walk.Result.Cancelled = true;
                walk.Result.Message = "Indexing was cancelled at a batch boundary.";
            }
            finally
            {
                // Runs on success, on cancellation and on any other exception, so the native file
                // and root folder are always released.
                Close(ref file, ref root);
            }
            return walk.Result;
        }

        private static void Close(ref IntPtr file, ref IntPtr root)
        {
            // The root folder is freed before the file it came from.
            LibPff.Free(ref root);
            if (file == IntPtr.Zero) return;
            LibPff.libpff_file_close(file, out _);
            LibPff.libpff_file_free(ref file, out _);
        }

        private static int CountMessages(IntPtr folder)
        {
            // Adds this folder's own item count to those of all its subfolders, freeing each
            // subfolder handle before fetching the next. Example: a root with 0 items, Inbox with
            // 10 and Inbox/Archive with 5 gives 15.
            LibPff.Check(LibPff.libpff_folder_get_number_of_sub_messages(folder, out int count, out IntPtr error), error);
            LibPff.Check(LibPff.libpff_folder_get_number_of_sub_folders(folder, out int folders, out error), error);
            for (int i = 0; i < folders; i++)
            {
                LibPff.Check(LibPff.libpff_folder_get_sub_folder(folder, i, out IntPtr sub, out error), error);
                try { count += CountMessages(sub); }
                finally { LibPff.Free(ref sub); }
            }
            return count;
        }

        /// <summary>
        /// Maps the item's message class to the category the screens filter on.
        /// </summary>
        private static string CategoryOf(string itemClass)
        {
            string value = itemClass ?? string.Empty;
            // A class matches when it equals the prefix or is the prefix plus a dot, ignoring
            // case: "IPM.Note.SMIME" is Email, but "IPM.Notes" falls through to Other.
            bool Is(string prefix) => value.Equals(prefix, StringComparison.OrdinalIgnoreCase) || value.StartsWith(prefix + ".", StringComparison.OrdinalIgnoreCase);
            if (Is("IPM.Note")) return "Email";
            if (Is("IPM.Appointment")) return "Calendar";
            if (Is("IPM.Contact") || Is("IPM.DistList")) return "Contact";
            if (Is("IPM.Activity")) return "Journal";
            if (Is("IPM.StickyNote")) return "Note";
            if (Is("IPM.Task")) return "Task";
            return "Other";
        }

        /// <summary>
        /// Holds the state of one indexing run: the pending batches, the running result counts, and
        /// the number of items visited, which drives progress.
        /// </summary>
        private sealed class Walk
        {
            private readonly IndexStoreRequest _request;
            private readonly Func<IReadOnlyList<FolderDto>, Task> _folderBatch;
            private readonly Func<IReadOnlyList<MessageDto>, Task> _messageBatch;
            private readonly IProgress<IndexProgress> _progress;
            private readonly ManualResetEventSlim _pauseGate;
            private readonly CancellationToken _cancellationToken;
            private readonly List<FolderDto> _folders = new List<FolderDto>();
            private readonly List<MessageDto> _messages = new List<MessageDto>();
            /// <summary>
            /// Counts every item visited, including failed ones, so it can reach Total even when
            /// some items could not be read.
            /// </summary>
            private int _seen;

            public Walk(IndexStoreRequest request, Func<IReadOnlyList<FolderDto>, Task> folderBatch, Func<IReadOnlyList<MessageDto>, Task> messageBatch, IProgress<IndexProgress> progress, ManualResetEventSlim pauseGate, CancellationToken cancellationToken)
            {
                _request = request;
                _folderBatch = folderBatch;
                _messageBatch = messageBatch;
                _progress = progress;
                _pauseGate = pauseGate;
                _cancellationToken = cancellationToken;
            }

            public IndexResult Result { get; } = new IndexResult();
            public int Total { get; set; }
            /// <summary>
            /// A requested batch size of zero or less is treated as 1, so every record is then
            /// flushed on its own.
            /// </summary>
            private int BatchSize { get { return Math.Max(1, _request.BatchSize); } }

            /// <summary>
            /// The unnamed root folder is listed only when it holds items itself.
            /// </summary>
            public async Task Folder(IntPtr folder, string parentKey, string parentPath, bool isRoot)
            {
                LibPff.Check(LibPff.libpff_item_get_identifier(folder, out uint identifier, out IntPtr error), error);
                LibPff.Check(LibPff.libpff_folder_get_number_of_sub_messages(folder, out int messageCount, out error), error);
                string name = FolderName(folder);
                // Keys join the source id and the native identifier; for example, source "S" and
                // identifier 42 give "S:42".
                string key = _request.SourceId + ":" + identifier;
                // Paths join folder names with "/" and never include the root's own name, so a
                // top-level Inbox has the path "Inbox" and its child Projects has
                // "Inbox/Projects".
                string path = isRoot ? string.Empty : (parentPath.Length == 0 ? name : parentPath + "/" + name);
                // When the root is skipped, key becomes null, so the root's direct subfolders are
                // recorded with no parent key.
                if (!isRoot || messageCount > 0)
                {
                    _folders.Add(new FolderDto { SourceId = _request.SourceId, LocalKey = key, ParentLocalKey = parentKey, EntryId = identifier.ToString(), Name = isRoot && name.Length == 0 ? "(Root)" : name, FolderPath = isRoot ? "(Root)" : path, FolderType = LibPff.Text(folder, LibPff.ContainerClass), ItemCount = messageCount });
                    Result.FolderCount++;
                    // Flushing on the folder list as well keeps a tree with many folders and few
                    // items from holding every folder until the end.
                    if (_folders.Count >= BatchSize) await Flush(false).ConfigureAwait(false);
                }
                else key = null;

                for (int i = 0; i < messageCount; i++)
                {
                    IntPtr message = IntPtr.Zero;
                    try
                    {
                        LibPff.Check(LibPff.libpff_folder_get_sub_message(folder, i, out message, out error), error);
                        // Items held directly by the root are labelled "(Root)", even though the
                        // root's path is empty.
                        _messages.Add(ReadMessage(message, key, isRoot ? "(Root)" : path));
                        Result.MessageCount++;
                    }
                    catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                    {
                        // Only read or file-system failures of a single item are counted and
                        // skipped; any other exception ends the whole run.
                        Result.ErrorCount++;
                    }
                    finally
                    {
                        LibPff.Free(ref message);
                    }
                    // Counted whether or not the item was read, so it matches the pre-pass total.
                    _seen++;
                    if (_messages.Count >= BatchSize) await Flush(false).ConfigureAwait(false);
                }

                LibPff.Check(LibPff.libpff_folder_get_number_of_sub_folders(folder, out int folderCount, out error), error);
                for (int i = 0; i < folderCount; i++)
                {
                    LibPff.Check(LibPff.libpff_folder_get_sub_folder(folder, i, out IntPtr sub, out error), error);
                    // Subfolders receive this folder's key (null for a skipped root) and its path;
                    // the handle is freed even if the subtree throws.
                    try { await Folder(sub, key, path, false).ConfigureAwait(false); }
                    finally { LibPff.Free(ref sub); }
                }
            }

            /// <summary>
            /// A batch boundary: waits on the pause gate, stops here on cancellation, and hands
            /// on the pending folders before the items that name them.
            /// </summary>
            public async Task Flush(bool final)
            {
                // Cancellation is checked before the gate and again while waiting on it, so a
                // cancel during a pause ends the run at once instead of waiting for a resume.
                _cancellationToken.ThrowIfCancellationRequested();
                _pauseGate?.Wait(_cancellationToken);
                if (_folders.Count > 0)
                {
                    // A copy is passed, so clearing the list afterwards cannot change what the
                    // callback received.
                    await _folderBatch(_folders.ToList()).ConfigureAwait(false);
                    _folders.Clear();
                }
                if (_messages.Count > 0)
                {
                    await _messageBatch(_messages.ToList()).ConfigureAwait(false);
                    _messages.Clear();
                }
                // Capped at 99 so that only the end of the run reports 100. For example, 250 of
                // 1000 items seen gives 25 by integer division. An empty store reports 100.
                if (!final) _progress?.Report(new IndexProgress { Phase = "Indexing", Percent = Total == 0 ? 100 : Math.Min(99, _seen * 100 / Total), Message = "Indexed " + _seen + " of " + Total + " item(s)." });
            }

            private static string FolderName(IntPtr folder)
            {
                // An answer other than 1, or a zero size, gives an empty name.
                if (LibPff.Check(LibPff.libpff_folder_get_utf8_name_size(folder, out nuint size, out IntPtr error), error) != 1 || size == 0) return string.Empty;
                var name = new byte[size];
                LibPff.Check(LibPff.libpff_folder_get_utf8_name(folder, name, size, out error), error);
                return LibPff.Utf8(name);
            }

            private MessageDto ReadMessage(IntPtr message, string folderKey, string folderPath)
            {
                LibPff.Check(LibPff.libpff_item_get_identifier(message, out uint identifier, out IntPtr error), error);
                string itemClass = LibPff.Text(message, LibPff.MessageClass);
                // A stored subject may begin with 0x01 and the length of its prefix ("RE: "); the
                // two marker characters are not part of the text.
                string subject = LibPff.Text(message, LibPff.Subject);
                // So a stored subject of 0x01, 0x04, then "RE: Budget" is kept as "RE: Budget". A
                // subject shorter than two characters is left as it is.
                if (subject != null && subject.Length >= 2 && subject[0] == '\u0001') subject = subject.Substring(2);
                // Each item gets its own folder, CaseRoot/Items/SourceId/identifier, which holds
                // its body files and an Attachments subfolder.
                string itemFolder = Path.Combine(_request.CaseRootPath, "Items", _request.SourceId, identifier.ToString());
                // The sender's SMTP address is preferred over the stored email address. Sent and
                // received times stay null when absent or zero, and a missing size becomes 0.
                var dto = new MessageDto
                {
                    SourceId = _request.SourceId, FolderKey = folderKey, FolderPath = folderPath, EntryId = identifier.ToString(), ItemClass = itemClass, Category = CategoryOf(itemClass),
                    Subject = subject, FromName = LibPff.Text(message, LibPff.SenderName),
                    FromAddress = LibPff.Text(message, LibPff.SenderSmtpAddress) ?? LibPff.Text(message, LibPff.SenderEmailAddress),
                    ToLine = LibPff.Text(message, LibPff.DisplayTo), CcLine = LibPff.Text(message, LibPff.DisplayCc),
                    SentUtc = LibPff.Time(message, LibPff.ClientSubmitTime), ReceivedUtc = LibPff.Time(message, LibPff.DeliveryTime), SizeBytes = LibPff.Number(message, LibPff.MessageSize) ?? 0
                };

                byte[] plain = Body(message, LibPff.libpff_message_get_plain_text_body_size, LibPff.libpff_message_get_plain_text_body);
                // Only a plain body that is non-empty after trimming NULs and whitespace is kept,
                // both in the record and as body.txt.
                if (plain != null && LibPff.Utf8(plain).Length > 0)
                {
                    dto.BodyText = LibPff.Utf8(plain);
                    dto.BodyTextPath = Save(itemFolder, "body.txt", Encoding.UTF8.GetBytes(dto.BodyText));
                }
                byte[] html = Body(message, LibPff.libpff_message_get_html_body_size, LibPff.libpff_message_get_html_body);
                // The HTML body is saved as raw bytes with one trailing NUL removed; for example,
                // a 5-byte buffer ending in 0 is written as 4 bytes. It is not decoded or kept in
                // the record.
                if (html != null) dto.BodyHtmlPath = Save(itemFolder, "body.html", html.Take(html.Length > 0 && html[html.Length - 1] == 0 ? html.Length - 1 : html.Length).ToArray());

                // An answer other than 1 means the item has no recipient set, so the block is
                // skipped.
                if (LibPff.Check(LibPff.libpff_message_get_recipients(message, out IntPtr recipients, out error), error) == 1)
                {
                    try
                    {
                        LibPff.Check(LibPff.libpff_item_get_number_of_record_sets(recipients, out int count, out error), error);
                        // Each recipient is one record set, and its properties are read by that
                        // set's index.
                        for (int i = 0; i < count; i++)
                        {
                            // Type 2 maps to Cc and 3 maps to Bcc; any other value, including a
                            // missing one, maps to To.
                            uint? type = LibPff.Number(recipients, LibPff.RecipientType, i);
                            dto.Recipients.Add(new RecipientDto
                            {
                                RecipientType = type == 2 ? "Cc" : type == 3 ? "Bcc" : "To",
                                DisplayName = LibPff.Text(recipients, LibPff.DisplayName, i),
                                EmailAddress = LibPff.Text(recipients, LibPff.SmtpAddress, i) ?? LibPff.Text(recipients, LibPff.EmailAddress, i)
                            });
                        }
                    }
                    finally { LibPff.Free(ref recipients); }
                }

                LibPff.Check(LibPff.libpff_message_get_number_of_attachments(message, out int attachments, out error), error);
                for (int i = 0; i < attachments; i++)
                {
                    LibPff.Check(LibPff.libpff_message_get_attachment(message, i, out IntPtr attachment, out error), error);
                    try { dto.Attachments.Add(ReadAttachment(attachment, itemFolder, i + 1)); }
                    finally { LibPff.Free(ref attachment); }
                }
                // Counts every attachment entry, including attached items that were not saved to
                // disk.
                Result.AttachmentCount += dto.Attachments.Count;
                return dto;
            }

            /// <summary>
            /// Data attachments are saved as "N_name" with their SHA-256; an attached item keeps
            /// its name only.
            /// </summary>
            private static AttachmentDto ReadAttachment(IntPtr attachment, string itemFolder, int number)
            {
                string name = LibPff.Text(attachment, LibPff.AttachmentFileNameLong) ?? LibPff.Text(attachment, LibPff.AttachmentFileNameShort) ?? LibPff.Text(attachment, LibPff.DisplayName) ?? "attachment";
                // FileName keeps the name as read; only the stored file name is cleaned.
                var dto = new AttachmentDto { FileName = name };
                LibPff.Check(LibPff.libpff_attachment_get_type(attachment, out int type, out IntPtr error), error);
                // Only type 'd' attachments have bytes read. Any other type returns with just its
                // name and no path, size or hash.
                if (type != 'd') return dto;
                LibPff.Check(LibPff.libpff_attachment_get_data_size(attachment, out ulong size, out error), error);
                var data = new byte[size];
                // Reads into one buffer of the declared size, in chunks of at most 1 MiB; for
                // example, a 2.5 MiB attachment takes chunks of 1, 1 and 0.5 MiB. A read of zero
                // bytes ends the loop.
                for (long read = 0; read < data.Length;)
                {
                    var chunk = new byte[Math.Min(1 << 20, data.Length - read)];
                    long count = LibPff.libpff_attachment_data_read_buffer(attachment, chunk, (nuint)chunk.Length, out error);
                    // A negative count is mapped to -1 so that Check throws with the library's
                    // message.
                    LibPff.Check(count < 0 ? -1 : 0, error);
                    if (count == 0) break;
                    Array.Copy(chunk, 0, data, read, count);
                    read += count;
                }
                // Invalid file-name characters, plus backslash and colon, become '_', so
                // attachment 1 named "a:b.txt" is saved as "1_a_b.txt". The number prefix keeps
                // attachments with the same name apart.
                string safeName = string.Concat(name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) || ch == '\\' || ch == ':' ? '_' : ch));
                dto.StoredPath = Save(Path.Combine(itemFolder, "Attachments"), number + "_" + safeName, data);
                dto.SizeBytes = data.Length;
                // Size and hash are taken over the whole buffer, with the hash written as
                // lowercase hex.
                dto.Sha256 = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
                return dto;
            }

            /// <summary>
            /// These delegates match the two native signatures, so the plain and HTML bodies share
            /// one reader.
            /// </summary>
            private delegate int SizeCall(IntPtr message, out nuint size, out IntPtr error);
            private delegate int BodyCall(IntPtr message, byte[] body, nuint size, out IntPtr error);

            private static byte[] Body(IntPtr message, SizeCall sizeCall, BodyCall bodyCall)
            {
                // Returns null when the body is absent or empty, so callers store nothing for it.
                if (LibPff.Check(sizeCall(message, out nuint size, out IntPtr error), error) != 1 || size == 0) return null;
                var body = new byte[size];
                LibPff.Check(bodyCall(message, body, size, out error), error);
                return body;
            }

            private static string Save(string folder, string fileName, byte[] data)
            {
                // Creates the folder tree on demand; an existing file with the same name is
                // overwritten.
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, fileName);
                File.WriteAllBytes(path, data);
                return path;
            }
        }
    }
}
