/*
 * Describes the inputs and outputs of splitting a PST into size-limited parts and of exporting
 * messages to a folder, including the progress counts reported while an export runs.
 */
using System;
using System.Collections.Generic;

namespace PstViewer.Domain
{
    public sealed class PstSplitRequest
    {
        public string SourcePath { get; set; }
        public string OutputFolder { get; set; }
        public long MaxPartSizeBytes { get; set; }
    }

    public sealed class PstSplitResult
    {
        public List<string> OutputFiles { get; set; } = new List<string>();
        public int MessageCount { get; set; }
    }

    public sealed class ExportRequest
    {
        public string OutputFolder { get; set; }
        /// <summary>
        /// Defaults to true, so a request built without setting it also exports attachments.
        /// </summary>
        public bool IncludeAttachments { get; set; } = true;
    }

    public sealed class ExportProgressInfo
    {
        public int Processed { get; set; }
        public int Total { get; set; }
    }

    public sealed class ExportSummaryResult
    {
        public string OutputFolder { get; set; }
        public int MessageCount { get; set; }
        public int AttachmentCount { get; set; }
        public string ManifestPath { get; set; }
    }
}
