using System.Text.Json.Serialization;

namespace LightVoice.Models;

/// <summary>The base of every server reply: <c>{"ok":true,...}</c> or <c>{"ok":false,"error":"code","message":"text"}</c>.</summary>
public class ApiEnvelope
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
    /// <summary>The server's error text, written for the user.</summary>
    [JsonPropertyName("message")] public string? Message { get; set; }
}

public class MeResult : ApiEnvelope
{
    /// <summary>
    /// The default keeps User non-null when the reply omits it.
    /// </summary>
    [JsonPropertyName("user")] public Member User { get; set; } = new();
}

public class AuthResult : MeResult
{
    /// <summary>
    /// This can be null; SignInAsync stores it only with Remember.
    /// </summary>
    [JsonPropertyName("token")] public string? Token { get; set; }
}

public class ChannelListResult : ApiEnvelope
{
    [JsonPropertyName("channels")] public List<Channel> Channels { get; set; } = new();
}

public class ChannelResult : ApiEnvelope
{
    [JsonPropertyName("channel")] public Channel Channel { get; set; } = new();
    [JsonPropertyName("members")] public List<Member> Members { get; set; } = new();
}

public class InviteResult : ApiEnvelope
{
    [JsonPropertyName("invite")] public Invite Invite { get; set; } = new();
}

public class InviteListResult : ApiEnvelope
{
    [JsonPropertyName("invites")] public List<Invite> Invites { get; set; } = new();
}

public class MessageListResult : ApiEnvelope
{
    [JsonPropertyName("messages")] public List<Message> Messages { get; set; } = new();
}

public class MessageResult : ApiEnvelope
{
    /// <summary>The message itself; "message" is the envelope's error text.</summary>
    [JsonPropertyName("item")] public Message Item { get; set; } = new();
}

public class AvatarResult : ApiEnvelope
{
    [JsonPropertyName("avatar")] public string? Avatar { get; set; }
}

public class PollResult : ApiEnvelope
{
    [JsonPropertyName("msg_seq")] public long MsgSeq { get; set; }
    [JsonPropertyName("sig_seq")] public long SigSeq { get; set; }
    [JsonPropertyName("messages")] public List<Message> Messages { get; set; } = new();
    [JsonPropertyName("signals")] public List<SignalIn> Signals { get; set; } = new();
    /// <summary>Null when the reply carries no roster.</summary>
    [JsonPropertyName("members")] public List<Member>? Members { get; set; }
    /// <summary>
    /// Null when the reply carries no typing list, like Members.
    /// </summary>
    [JsonPropertyName("typing")] public List<int>? Typing { get; set; }
}

/// <summary>The server's updates/latest.json.</summary>
public class UpdateManifest
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    /// <summary>
    /// This is optional, so null is a valid value.
    /// </summary>
    [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
}
