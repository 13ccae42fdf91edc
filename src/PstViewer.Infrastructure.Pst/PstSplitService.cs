using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PstViewer.Application;
using PstViewer.Contracts;
using PstViewer.Domain;
using PstViewer.Stubs.PstWriter;

namespace PstViewer.Infrastructure.Pst
{
    /// <summary>
    /// Splits a PST into parts of at most MaxPartSizeBytes of items each, in the order the reader
    /// hands them on; an item larger than the maximum gets a part of its own.
    /// </summary>
    public sealed class PstSplitService : IPstSplitService
    {
        private readonly IMailStoreReader _reader;
        private readonly IDiagnosticLogger _logger;

        public PstSplitService(IMailStoreReader reader, IDiagnosticLogger logger)
        {
            _reader = reader ?? throw new ArgumentNullException(nameof(reader));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task<PstSplitResult> SplitAsync(PstSplitRequest request, IProgress<IndexProgress> progress, ManualResetEventSlim pauseGate, CancellationToken cancellationToken)
        {
            var folders = new List<FolderDto>();
            var messages = new List<MessageDto>();
            // The reader saves bodies and attachments under a case root; a split needs none of
            // them, so they go to a scratch folder that is removed afterwards.
            string scratch = Path.Combine(Path.GetTempPath(), "pstviewer-split-" + Guid.NewGuid().ToString("N"));
            IndexResult read;
            try
            {
                read = await _reader.IndexStoreAsync(
                    new IndexStoreRequest { CaseId = "split", SourceId = "split", WorkingPstPath = request.SourcePath, CaseRootPath = scratch },
                    batch => { folders.AddRange(batch); return Task.CompletedTask; },
                    batch => { messages.AddRange(batch); return Task.CompletedTask; },
                    progress,
                    pauseGate,
                    cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                if (Directory.Exists(scratch)) Directory.Delete(scratch, true);
            }
            if (read.Cancelled) throw new OperationCanceledException(read.Message, cancellationToken);
            if (!read.Success) throw new InvalidOperationException(read.Message ?? "The source PST could not be read.");

            Directory.CreateDirectory(request.OutputFolder);
            var parts = new List<List<MessageDto>>();
            long partSize = 0;
            foreach (var message in messages)
            {
                if (parts.Count == 0 || (parts[parts.Count - 1].Count > 0 && partSize + message.SizeBytes > request.MaxPartSizeBytes))
                {
                    parts.Add(new List<MessageDto>());
                    partSize = 0;
                }
                parts[parts.Count - 1].Add(message);
                partSize += message.SizeBytes;
            }

            var result = new PstSplitResult { MessageCount = messages.Count };
            string baseName = Path.GetFileNameWithoutExtension(request.SourcePath);
            for (int i = 0; i < parts.Count; i++)
            {
                pauseGate?.Wait(cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                string path = Path.Combine(request.OutputFolder, baseName + "_part" + (i + 1) + ".pst");
                PstPartWriter.Write(path, folders, parts[i]);
                result.OutputFiles.Add(path);
                progress?.Report(new IndexProgress { Phase = "Writing", Percent = (i + 1) * 100 / parts.Count, Message = "Wrote part " + (i + 1) + " of " + parts.Count + "." });
            }
            progress?.Report(new IndexProgress { Phase = "Writing", Percent = 100, Message = "Split into " + parts.Count + " part(s)." });
            _logger.Info("PST_SPLIT_COMPLETED", "SplitPst", "Split " + Path.GetFileName(request.SourcePath) + " into " + parts.Count + " part(s) of " + messages.Count + " item(s).");
            return result;
        }
    }
}
