using System.Text.Json;
using System.Text.Json.Serialization;

namespace LightVoice.Models;

/// <summary>A chat message, with its attachment when it carries a file.</summary>
public class Message
{
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("channel_id")] public int ChannelId { get; set; }
    [JsonPropertyName("display_name")] public string DisplayName { get; set; } = "";
    [JsonPropertyName("body")] public string Body { get; set; } = "";
    /// <summary>0 when the message has no file.</summary>
    [JsonPropertyName("attachment_id")] public long AttachmentId { get; set; }
    [JsonPropertyName("file_name")] public string? FileName { get; set; }
}

/// <summary>A signal addressed to me, as the poll delivers it.</summary>
public class SignalIn
{
    [JsonPropertyName("from")] public int From { get; set; }
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("payload")] public JsonElement Payload { get; set; }
}
