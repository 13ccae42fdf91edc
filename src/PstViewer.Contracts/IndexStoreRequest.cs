/*
 * Plain data shapes with no behaviour: an indexing request naming a case, a source and their
 * paths, plus folder, message and recipient records. A message holds its recipients and
 * attachments as child lists. The request's batch size takes its starting value from the shared
 * defaults constant at the bottom.
 */
using System.Collections.Generic;

namespace PstViewer.Contracts
{
    public sealed class IndexStoreRequest
    {
        public string CaseId { get; set; }
        public string SourceId { get; set; }
        public string WorkingPstPath { get; set; }
        public string CaseRootPath { get; set; }
        /// <summary>
        /// Starts at 25 through IndexingDefaults when the caller doesn't set it; nothing here
        /// rejects zero or negative values.
        /// </summary>
        public int BatchSize { get; set; } = IndexingDefaults.BatchSize;
    }

    public sealed class FolderDto
    {
        public string SourceId { get; set; }
        public string LocalKey { get; set; }
        public string ParentLocalKey { get; set; }
        public string EntryId { get; set; }
        public string Name { get; set; }
        public string FolderPath { get; set; }
        public string FolderType { get; set; }
        public int ItemCount { get; set; }
    }

    public sealed class MessageDto
    {
        public string SourceId { get; set; }
        public string FolderKey { get; set; }
        public string FolderPath { get; set; }
        public string EntryId { get; set; }
        public string StoreEntryId { get; set; }
        public string ItemClass { get; set; }
        public string Category { get; set; }
        public string Subject { get; set; }
        public string FromName { get; set; }
        public string FromAddress { get; set; }
        public string ToLine { get; set; }
        public string CcLine { get; set; }
        public string BccLine { get; set; }
        /// <summary>
        /// Both timestamps are nullable, so a message with no sent or received time stays null
        /// instead of taking DateTime's default value.
        /// </summary>
        public System.DateTime? SentUtc { get; set; }
        public System.DateTime? ReceivedUtc { get; set; }
        public string BodyText { get; set; }
        public string BodyTextPath { get; set; }
        public string BodyHtmlPath { get; set; }
        public string Headers { get; set; }
        public string PreservedHash { get; set; }
        public string MimeContent { get; set; }
        public string RtfContent { get; set; }
        public string InternetMessageId { get; set; }
        public string InReplyTo { get; set; }
        public string ReferencesHeader { get; set; }
        public string ConversationTopic { get; set; }
        public string ConversationIndex { get; set; }
        public int Importance { get; set; }
        public int Sensitivity { get; set; }
        public bool IsRead { get; set; }
        /// <summary>
        /// A long holds sizes past the roughly 2 GB limit of an int.
        /// </summary>
        public long SizeBytes { get; set; }
        public string ItemPropertiesJson { get; set; }
        /// <summary>
        /// Each new message starts with empty lists, so callers can add to them without a null
        /// check unless a setter replaces a list with null.
        /// </summary>
        public List<RecipientDto> Recipients { get; set; } = new List<RecipientDto>();
        public List<AttachmentDto> Attachments { get; set; } = new List<AttachmentDto>();
    }

    public sealed class RecipientDto
    {
        public string RecipientType { get; set; }
        public string DisplayName { get; set; }
        public string EmailAddress { get; set; }
    }

    public static class IndexingDefaults
    {
        /// <summary>
        /// As a const, this value is copied into referencing code at compile time, so changing it
        /// needs those assemblies rebuilt.
        /// </summary>
        public const int BatchSize = 25;
    }
}
