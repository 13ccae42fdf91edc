/*
 * Defines the stored shapes of a source's folders, messages, recipients and attachments, the
 * reviewer's markings on a message, and the filters for a message search. Message and attachment
 * records expose display strings through the shared Display helper. MessageReviewUpdate carries
 * the same review fields as MessageRecord, so a change for one message can be sent by its Id.
 */
using System;

namespace PstViewer.Domain
{
    public enum ReviewState
    {
        /// <summary>
        /// This is the first member, so it is the value of an unset ReviewState.
        /// </summary>
        NotReviewed,
        Relevant,
        NotRelevant,
        FollowUp
    }

    public sealed class FolderRecord
    {
        public string SourceId { get; set; }
        public string LocalKey { get; set; }
        public string ParentLocalKey { get; set; }
        public string Name { get; set; }
        public string FolderPath { get; set; }
        public string FolderType { get; set; }
        public int ItemCount { get; set; }
    }

    public sealed class MessageRecord
    {
        public long Id { get; set; }
        public string SourceId { get; set; }
        public string FolderKey { get; set; }
        public string FolderPath { get; set; }
        public string Category { get; set; }
        public string ItemClass { get; set; }
        public string Subject { get; set; }
        public string FromName { get; set; }
        public string FromAddress { get; set; }
        public string ToLine { get; set; }
        public string CcLine { get; set; }
        public DateTime? SentUtc { get; set; }
        public DateTime? ReceivedUtc { get; set; }
        public string BodyText { get; set; }
        public string BodyTextPath { get; set; }
        public string BodyHtmlPath { get; set; }
        public int AttachmentCount { get; set; }
        public long SizeBytes { get; set; }
        public ReviewState ReviewState { get; set; }
        public bool IsBookmarked { get; set; }
        public string Tags { get; set; }
        public string Notes { get; set; }
        /// <summary>
        /// Prefers the received time and falls back to the sent time; when neither is set, the
        /// helper returns an empty string for null.
        /// </summary>
        public string DateDisplay { get { return Display.Date(ReceivedUtc ?? SentUtc); } }
    }

    public sealed class RecipientRecord
    {
        public long MessageId { get; set; }
        public string RecipientType { get; set; }
        public string DisplayName { get; set; }
        public string EmailAddress { get; set; }
    }

    public sealed class AttachmentRecord
    {
        public long Id { get; set; }
        public long MessageId { get; set; }
        public string FileName { get; set; }
        public long SizeBytes { get; set; }
        public string Sha256 { get; set; }
        public string StoredPath { get; set; }
        public string ParentSubject { get; set; }
        /// <summary>
        /// Example: 2,621,440 bytes is 2,621,440 / 1,048,576 = 2.5, shown as "2.5 MB".
        /// </summary>
        public string SizeDisplay { get { return Display.Bytes(SizeBytes); } }
    }

    public sealed class MessageReviewUpdate
    {
        public long MessageId { get; set; }
        public ReviewState ReviewState { get; set; }
        public bool IsBookmarked { get; set; }
        public string Tags { get; set; }
        public string Notes { get; set; }
    }

    public sealed class SearchCriteria
    {
        public string Text { get; set; }
        public string FolderKey { get; set; }
        public string Category { get; set; }
        /// <summary>
        /// Both ends are nullable, so either side of the date range can be left open.
        /// </summary>
        public DateTime? FromUtc { get; set; }
        public DateTime? ToUtc { get; set; }
        /// <summary>
        /// Defaults to 1000 results when the caller does not set a limit.
        /// </summary>
        public int Limit { get; set; } = 1000;
    }
}
