/*
 * Carries what the PST reader hands back: details of each attachment saved during indexing, and a
 * summary of one indexing run with its outcome and counts.
 */
namespace PstViewer.Contracts
{
    public sealed class AttachmentDto
    {
        public string FileName { get; set; }
        public long SizeBytes { get; set; }
        public string Sha256 { get; set; }
        /// <summary>
        /// Where the reader saved the attachment's bytes under the case root.
        /// </summary>
        public string StoredPath { get; set; }
    }

    public sealed class IndexResult
    {
        public bool Success { get; set; }
        public bool Cancelled { get; set; }
        public string Message { get; set; }
        public int FolderCount { get; set; }
        public int MessageCount { get; set; }
        public int AttachmentCount { get; set; }
        /// <summary>
        /// Counts items that could not be read, so a run can report Success while this is above
        /// zero.
        /// </summary>
        public int ErrorCount { get; set; }
    }
}
