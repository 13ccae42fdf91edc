/*
 * Gathers what a case report is built from: totals for the case, each participant's first and last
 * contact, per-day counts of sent, received and attachment activity, and the selected messages,
 * attachments and audit trail. CaseReportData bundles all of this with the case and its sources.
 * ExportResult records the file that was produced, with its hash and size.
 */
using System;
using System.Collections.Generic;

namespace PstViewer.Domain
{
    public sealed class ParticipantSummary
    {
        public string EmailAddress { get; set; }
        public int TotalCount { get; set; }
        public DateTime? FirstCommunicationUtc { get; set; }
        public DateTime? LastCommunicationUtc { get; set; }
        /// <summary>
        /// Both displays are empty when the matching time is null.
        /// </summary>
        public string FirstCommunicationDisplay { get { return Display.Date(FirstCommunicationUtc); } }
        public string LastCommunicationDisplay { get { return Display.Date(LastCommunicationUtc); } }
    }

    public sealed class TimelinePoint
    {
        public DateTime Date { get; set; }
        public int SentCount { get; set; }
        public int ReceivedCount { get; set; }
        public int AttachmentCount { get; set; }
        /// <summary>
        /// Formats Date as it stands, with no conversion to local time, unlike the UTC-based
        /// displays that go through Display.Date.
        /// </summary>
        public string DateDisplay { get { return Date.ToString("yyyy-MM-dd"); } }
    }

    public sealed class CaseStatistics
    {
        public int SourceCount { get; set; }
        public int FolderCount { get; set; }
        public int MessageCount { get; set; }
        public int AttachmentCount { get; set; }
        public int ParticipantCount { get; set; }
        public int BookmarkCount { get; set; }
        public long AttachmentSizeBytes { get; set; }
        /// <summary>
        /// Uses the shared 1024-based units, so 1,073,741,824 bytes shows as "1.00 GB".
        /// </summary>
        public string AttachmentSizeDisplay { get { return Display.Bytes(AttachmentSizeBytes); } }
    }

    public sealed class ExportResult
    {
        public string OutputPath { get; set; }
        public string Sha256 { get; set; }
        public long SizeBytes { get; set; }
        public DateTime CreatedUtc { get; set; }
    }

    public sealed class CaseReportData
    {
        public CaseRecord Case { get; set; }
        public CaseStatistics Statistics { get; set; }
        public IReadOnlyList<PstSourceRecord> Sources { get; set; }
        public IReadOnlyList<MessageRecord> SelectedMessages { get; set; }
        public IReadOnlyList<AttachmentRecord> Attachments { get; set; }
        public IReadOnlyList<ParticipantSummary> Participants { get; set; }
        public IReadOnlyList<TimelinePoint> Timeline { get; set; }
        public IReadOnlyList<AuditEventRecord> AuditEvents { get; set; }
        public string SearchDescription { get; set; }
        public DateTime GeneratedUtc { get; set; }
    }
}
