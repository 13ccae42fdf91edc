/*
 * Holds the plain records for a case, its PST sources and audit trail, the request to create a
 * case and the reader's availability check, plus the shared display helpers. The display
 * properties on these and the other record types all call Display, so dates and sizes read the
 * same on every screen. Apart from those computed strings, the records carry no behaviour.
 */
using System;
using System.Collections.Generic;

namespace PstViewer.Domain
{
    public sealed class CaseRecord
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Reference { get; set; }
        public string Owner { get; set; }
        public string Description { get; set; }
        public string RootPath { get; set; }
        public string Status { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime ModifiedUtc { get; set; }
        /// <summary>
        /// Starts as an empty list, so sources can be added to a new case without a null check.
        /// </summary>
        public List<PstSourceRecord> Sources { get; set; } = new List<PstSourceRecord>();
    }

    public sealed class NewCaseRequest
    {
        public string Name { get; set; }
        public string Reference { get; set; }
        public string Owner { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Null places the case under the store's DefaultOutputBaseFolder.
        /// </summary>
        public string OutputBaseFolder { get; set; }
    }

    public sealed class PstSourceRecord
    {
        public string Id { get; set; }
        public string CaseId { get; set; }
        public string DisplayName { get; set; }
        public string OriginalPath { get; set; }
        public string WorkingPath { get; set; }
        public string OriginalSha256 { get; set; }
        public string WorkingSha256 { get; set; }
        public string ClosingSha256 { get; set; }
        public bool WorkingCopyChanged { get; set; }
        public long SizeBytes { get; set; }
        public string IndexStatus { get; set; }
        public DateTime? IndexedUtc { get; set; }
        public int FolderCount { get; set; }
        public int MessageCount { get; set; }
        public int AttachmentCount { get; set; }
    }

    public sealed class AuditEventRecord
    {
        public DateTime TimestampUtc { get; set; }
        public string CaseId { get; set; }
        public string SourceId { get; set; }
        public string EventCode { get; set; }
        public string Operation { get; set; }
        public string Details { get; set; }
        public string CorrelationId { get; set; }
        public string Level { get; set; }
        /// <summary>
        /// Read-only and recomputed from TimestampUtc on every read, so it follows the machine's
        /// current time zone.
        /// </summary>
        public string TimestampDisplay { get { return Display.Date(TimestampUtc); } }
    }

    /// <summary>
    /// DirectPstReader.DetectEnvironment fills this: IsAvailable is false when the native library
    /// cannot be loaded, and Description then gives the reason.
    /// </summary>
    public sealed class ReaderEnvironmentStatus
    {
        public bool IsAvailable { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Shared display formats: local time for dates, 1024-based units for sizes.
    /// </summary>
    internal static class Display
    {
        public static string Date(DateTime? utc)
        {
            // SpecifyKind forces the Kind to UTC, so ToLocalTime always shifts the value; without
            // it, a value carrying Local kind would come back unchanged. Null gives an empty
            // string.
            return utc.HasValue ? DateTime.SpecifyKind(utc.Value, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm") : string.Empty;
        }

        public static string Bytes(long bytes)
        {
            const double KB = 1024d, MB = KB * 1024d, GB = MB * 1024d;
            if (bytes < KB) return bytes.ToString() + " bytes";
            // Example: 1536 bytes fails the first test and gives 1536 / 1024 = 1.5, shown as "1.5
            // KB"; 1023 stays "1023 bytes". Only the GB case uses two decimals.
            if (bytes < MB) return (bytes / KB).ToString("0.0") + " KB";
            if (bytes < GB) return (bytes / MB).ToString("0.0") + " MB";
            return (bytes / GB).ToString("0.00") + " GB";
        }
    }
}
