/*
 * Declares the native entry points used to walk a PST and wraps the error handling around them.
 * Every native call returns a status and an error handle, and callers pass both to Check. Check
 * turns a negative status into an IOException and otherwise returns the status, so callers can
 * test for 1 to mean the value is present. Text, Time and Number each read a single property by
 * tag and give null when that property is missing.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace PstViewer.Infrastructure.Pst
{
    /// <summary>
    /// Calls into Debian's libpff1. Where the header offers only a macro, the exported entry-value
    /// functions are called with the MAPI property tag the macro would pass.
    /// </summary>
    internal static class LibPff
    {
        /// <summary>
        /// The library is loaded by this file name, so it must be found on the loader's search
        /// path; DetectEnvironment reports when it is not.
        /// </summary>
        private const string Library = "libpff.so.1";
        public const int OpenRead = 0x01;
        /// <summary>
        /// Property tags passed as entryType to the entry-value calls. Record set 0 is used
        /// everywhere except for recipients.
        /// </summary>
        public const uint MessageClass = 0x001a, Subject = 0x0037, ClientSubmitTime = 0x0039, RecipientType = 0x0c15, SenderName = 0x0c1a, SenderEmailAddress = 0x0c1f,
            DisplayCc = 0x0e03, DisplayTo = 0x0e04, DeliveryTime = 0x0e06, MessageSize = 0x0e08, DisplayName = 0x3001, EmailAddress = 0x3003,
            AttachmentFileNameShort = 0x3704, AttachmentFileNameLong = 0x3707, SmtpAddress = 0x39fe, ContainerClass = 0x3613, SenderSmtpAddress = 0x5d01;

        [DllImport(Library)] public static extern IntPtr libpff_get_version();
        [DllImport(Library)] public static extern int libpff_error_sprint(IntPtr error, byte[] text, nuint size);
        [DllImport(Library)] public static extern int libpff_error_free(ref IntPtr error);
        [DllImport(Library)] public static extern int libpff_file_initialize(out IntPtr file, out IntPtr error);
        [DllImport(Library)] public static extern int libpff_file_free(ref IntPtr file, out IntPtr error);
        [DllImport(Library)] public static extern int libpff_file_open(IntPtr file, byte[] fileName, int accessFlags, out IntPtr error);
        [DllImport(Library)] public static extern int libpff_file_close(IntPtr file, out IntPtr error);
        [DllImport(Library)] public static extern int libpff_file_get_root_folder(IntPtr file, out IntPtr rootFolder, out IntPtr error);
        [DllImport(Library)] public static extern int libpff_item_free(ref IntPtr item, out IntPtr error);
        [DllImport(Library)] public static extern int libpff_item_get_identifier(IntPtr item, out uint identifier, out IntPtr error);
        [DllImport(Library)] public static extern int libpff_item_get_number_of_record_sets(IntPtr item, out int count, out IntPtr error);
        /// <summary>
        /// The helpers below always pass 0 for the flags byte.
        /// </summary>
        [DllImport(Library)] public static extern int libpff_item_get_entry_value_32bit(IntPtr item, int recordSet, uint entryType, out uint value, byte flags, out IntPtr error);
        [DllImport(Library)] public static extern int libpff_item_get_entry_value_filetime(IntPtr item, int recordSet, uint entryType, out ulong value, byte flags, out IntPtr error);
        [DllImport(Library)] public static extern int libpff_item_get_entry_value_utf8_string_size(IntPtr item, int recordSet, uint entryType, out nuint size, byte flags, out IntPtr error);
        [DllImport(Library)] public static extern int libpff_item_get_entry_value_utf8_string(IntPtr item, int recordSet, uint entryType, byte[] value, nuint size, byte flags, out IntPtr error);
        [DllImport(Library)] public static extern int libpff_folder_get_utf8_name_size(IntPtr folder, out nuint size, out IntPtr error);
        [DllImport(Library)] public static extern int libpff_folder_get_utf8_name(IntPtr folder, byte[] name, nuint size, out IntPtr error);
        [DllImport(Library)] public static extern int libpff_folder_get_number_of_sub_folders(IntPtr folder, out int count, out IntPtr error);
        [DllImport(Library)] public static extern int libpff_folder_get_sub_folder(IntPtr folder, int index, out IntPtr subFolder, out IntPtr error);
        [DllImport(Library)] public static extern int libpff_folder_get_number_of_sub_messages(IntPtr folder, out int count, out IntPtr error);
        [DllImport(Library)] public static extern int libpff_folder_get_sub_message(IntPtr folder, int index, out IntPtr message, out IntPtr error);
        [DllImport(Library)] public static extern int libpff_message_get_recipients(IntPtr message, out IntPtr recipients, out IntPtr error);
        [DllImport(Library)] public static extern int libpff_message_get_plain_text_body_size(IntPtr message, out nuint size, out IntPtr error);
        [DllImport(Library)] public static extern int libpff_message_get_plain_text_body(IntPtr message, byte[] body, nuint size, out IntPtr error);
        [DllImport(Library)] public static extern int libpff_message_get_html_body_size(IntPtr message, out nuint size, out IntPtr error);
        [DllImport(Library)] public static extern int libpff_message_get_html_body(IntPtr message, byte[] body, nuint size, out IntPtr error);
        [DllImport(Library)] public static extern int libpff_message_get_number_of_attachments(IntPtr message, out int count, out IntPtr error);
        [DllImport(Library)] public static extern int libpff_message_get_attachment(IntPtr message, int index, out IntPtr attachment, out IntPtr error);
        [DllImport(Library)] public static extern int libpff_attachment_get_type(IntPtr attachment, out int type, out IntPtr error);
        [DllImport(Library)] public static extern int libpff_attachment_get_data_size(IntPtr attachment, out ulong size, out IntPtr error);
        /// <summary>
        /// Returns a native-sized count of bytes read, which is negative on failure, hence nint
        /// rather than int.
        /// </summary>
        [DllImport(Library)] public static extern nint libpff_attachment_data_read_buffer(IntPtr attachment, byte[] buffer, nuint size, out IntPtr error);

        /// <summary>
        /// Throws with libpff's own message when a call answers -1, and frees the error.
        /// </summary>
        public static int Check(int code, IntPtr error)
        {
            // Zero and positive answers pass through unchanged; callers treat 1 as found and
            // anything else as absent.
            if (code >= 0) return code;
            string message = "libpff call failed.";
            if (error != IntPtr.Zero)
            {
                // The message is printed into a fixed 2048-byte buffer; if printing fails, the
                // generic message is kept.
                var text = new byte[2048];
                if (libpff_error_sprint(error, text, (nuint)text.Length) > 0) message = Utf8(text);
                // The error is freed only after its text has been copied out.
                libpff_error_free(ref error);
            }
            throw new IOException(message);
        }

        public static void Free(ref IntPtr item)
        {
            // Zero handles are skipped, so finally blocks can free a handle whether or not it was
            // ever obtained.
            if (item != IntPtr.Zero) libpff_item_free(ref item, out _);
        }

        /// <summary>
        /// Trailing NULs are removed first, then surrounding whitespace, so a buffer holding
        /// "Inbox\0" becomes "Inbox".
        /// </summary>
        public static string Utf8(byte[] bytes) { return Encoding.UTF8.GetString(bytes).TrimEnd('\0').Trim(); }

        public static string Text(IntPtr item, uint entryType, int recordSet = 0)
        {
            // The size is queried first so the buffer fits the value; an absent property or a zero
            // size gives null.
            if (Check(libpff_item_get_entry_value_utf8_string_size(item, recordSet, entryType, out nuint size, 0, out IntPtr error), error) != 1 || size == 0) return null;
            var value = new byte[size];
            Check(libpff_item_get_entry_value_utf8_string(item, recordSet, entryType, value, size, 0, out error), error);
            string text = Utf8(value);
            // A value that is empty after trimming is also returned as null.
            return text.Length == 0 ? null : text;
        }

        public static DateTime? Time(IntPtr item, uint entryType)
        {
            // A zero FILETIME is treated as unset; any other value is read as a UTC file time.
            if (Check(libpff_item_get_entry_value_filetime(item, 0, entryType, out ulong value, 0, out IntPtr error), error) != 1 || value == 0) return null;
            return DateTime.FromFileTimeUtc((long)value);
        }

        public static uint? Number(IntPtr item, uint entryType, int recordSet = 0)
        {
            // Answers other than 1 give null, so a missing property and a property whose value is
            // 0 stay distinct.
            return Check(libpff_item_get_entry_value_32bit(item, recordSet, entryType, out uint value, 0, out IntPtr error), error) == 1 ? value : (uint?)null;
        }
    }
}
