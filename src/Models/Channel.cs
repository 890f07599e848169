using System.Text.Json.Serialization;

namespace LightVoice.Models;

public class Channel
{
    [JsonPropertyName("id")] public int Id { get; set; }
    /// <summary>
    /// These defaults apply only when the field is missing; a JSON null still sets the property to
    /// null.
    /// </summary>
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("topic")] public string Topic { get; set; } = "";
}

public class Invite
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    [JsonPropertyName("email")] public string Email { get; set; } = "";
    /// <summary>Uses left.</summary>
    [JsonPropertyName("uses")] public int Uses { get; set; }
    [JsonPropertyName("expires_at")] public DateTimeOffset ExpiresAt { get; set; }
}
