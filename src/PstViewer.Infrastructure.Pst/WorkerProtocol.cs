using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using PstViewer.Application;
using PstViewer.Contracts;

namespace PstViewer.Infrastructure.Pst
{
    /// <summary>
    /// One message of the worker's standard output. Type is "progress", "folders", "messages",
    /// "result" or "error", and only the matching member is set.
    /// </summary>
    public sealed class WorkerMessage
    {
        public string Type { get; set; }
        public IndexProgress Progress { get; set; }
        public List<FolderDto> Folders { get; set; }
        public List<MessageDto> Messages { get; set; }
        public IndexResult Result { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// The worker protocol: the request on standard input and each message on standard output,
    /// one JSON line each.
    /// </summary>
    public static class WorkerProtocol
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

        public static string SerializeRequest(IndexStoreRequest request) { return JsonSerializer.Serialize(request, Options); }

        public static IndexStoreRequest DeserializeRequest(string line) { return JsonSerializer.Deserialize<IndexStoreRequest>(line); }

        public static string SerializeMessage(WorkerMessage message) { return JsonSerializer.Serialize(message, Options); }

        public static WorkerMessage DeserializeMessage(string line) { return JsonSerializer.Deserialize<WorkerMessage>(line); }
    }
}
