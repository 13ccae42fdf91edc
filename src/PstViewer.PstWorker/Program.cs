/*
 * Runs as a worker process that reads one serialized request line from standard input, indexes a
 * PST store with DirectPstReader and writes its output as one serialized message per line on
 * standard output. Folders, message batches and progress are sent as they arrive, then a final
 * result or error message. Exit code 0 means a successful result, 2 a failed result and 1 an
 * exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PstViewer.Application;
using PstViewer.Infrastructure.Pst;

namespace PstViewer.PstWorker;

internal static class Program
{
    private static readonly object OutputGate = new();
    /// <summary>
    /// Built from the raw stdout stream, so it keeps writing there after Console.Out is redirected.
    /// UTF-8 without a byte order mark adds no prefix to the first line, and AutoFlush sends each
    /// message immediately.
    /// </summary>
    private static readonly TextWriter ProtocolOutput = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false))
    {
        AutoFlush = true
    };

    private static int Main()
    {
        try
        {
            var request = WorkerProtocol.DeserializeRequest(Console.ReadLine())!;
            // Set after the request is read, so ordinary Console writes go to standard error
            // instead of mixing with protocol lines.
            Console.SetOut(Console.Error);
            var reader = new DirectPstReader(new StandardErrorLogger());
            // Reports run synchronously on the caller's thread, without posting to a captured
            // context.
            var progress = new ImmediateProgress(value => Send(new WorkerMessage { Type = "progress", Progress = value }));
            var result = reader.IndexStoreAsync(
                request,
                folders =>
                {
                    Send(new WorkerMessage { Type = "folders", Folders = folders.ToList() });
                    return Task.CompletedTask;
                },
                messages =>
                {
                    Send(new WorkerMessage { Type = "messages", Messages = messages.ToList() });
                    return Task.CompletedTask;
                },
                progress,
                new ManualResetEventSlim(initialState: true),
                CancellationToken.None).GetAwaiter().GetResult();
            Send(new WorkerMessage { Type = "result", Result = result });
            return result.Success ? 0 : 2;
        }
        catch (Exception exception)
        {
            // The innermost exception's message goes to the protocol and the full exception to
            // standard error.
            Send(new WorkerMessage { Type = "error", Error = exception.GetBaseException().Message });
            Console.Error.WriteLine(exception);
            return 1;
        }
    }

    private static void Send(WorkerMessage message)
    {
        // Keeps each serialized line whole if Send runs on more than one thread.
        lock (OutputGate)
            ProtocolOutput.WriteLine(WorkerProtocol.SerializeMessage(message));
    }

    private sealed class ImmediateProgress : IProgress<IndexProgress>
    {
        private readonly Action<IndexProgress> _report;
        public ImmediateProgress(Action<IndexProgress> report) => _report = report;
        public void Report(IndexProgress value) => _report(value);
    }

    private sealed class StandardErrorLogger : IDiagnosticLogger
    {
        /// <summary>
        /// Info events are dropped, so only warnings and errors reach standard error.
        /// </summary>
        public void Info(string eventCode, string operation, string details, string? correlationId = null, string? caseId = null) { }
        public void Warning(string eventCode, string operation, string details, string? correlationId = null, string? caseId = null)
            => Console.Error.WriteLine($"{eventCode}: {details}");
        public void Error(string eventCode, string operation, Exception exception, string? correlationId = null, string? caseId = null)
            => Console.Error.WriteLine($"{eventCode}: {exception}");
    }
}
