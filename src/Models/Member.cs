/*
 * Holds one member's state as received in JSON, plus local UI-only fields, and raises change
 * notifications so bound views refresh. RoleLabel and StatusText are computed with no setter, so
 * the setters they depend on (Role, Online, InVoice, Connection) notify them whenever Set reports
 * a change.
 */
using System.Text.Json.Serialization;
using LightVoice.Services;

namespace LightVoice.Models;

public class Member : NotifyBase
{
    private string _role;
    private bool _online;
    private bool _inVoice;
    private bool _muted;
    private bool _deafened;
    private bool _speaking;

    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("display_name")] public string DisplayName { get => _displayName; set => Set(ref _displayName, value); }
    [JsonPropertyName("email")] public string Email { get; set; }

    /// <summary>owner / admin / member.</summary>
    [JsonPropertyName("role")]
    public string Role
    {
        get => _role;
        // The RoleLabel notification fires only when the role actually changes, so repeated
        // identical assignments raise nothing extra.
        set { if (Set(ref _role, value)) Notify(nameof(RoleLabel)); }
    }

    [JsonPropertyName("online")]
    public bool Online
    {
        get => _online;
        set { if (Set(ref _online, value)) Notify(nameof(StatusText)); }
    }
    [JsonPropertyName("in_voice")]
    public bool InVoice
    {
        get => _inVoice;
        set { if (Set(ref _inVoice, value)) Notify(nameof(StatusText)); }
    }
    [JsonPropertyName("muted")] public bool Muted { get => _muted; set => Set(ref _muted, value); }
    [JsonPropertyName("deafened")] public bool Deafened { get => _deafened; set => Set(ref _deafened, value); }
    [JsonPropertyName("speaking")] public bool Speaking { get => _speaking; set => Set(ref _speaking, value); }

    /// <summary>PEER connection state of my link to this member (UI only, not sent).</summary>
    [JsonIgnore] public string Connection { get => _connection; set { if (Set(ref _connection, value)) Notify(nameof(StatusText)); } }

    /// <summary>My own local volume control for this member, 0..1 (UI only).</summary>
    [JsonIgnore] public double Volume { get => _volume; set => Set(ref _volume, value); }

    [JsonIgnore] public string Initials => Lang.FirstLetter(DisplayName);

    [JsonIgnore]
    public string RoleLabel => Role switch { "owner" => "omanik", "admin" => "admin", _ => "" };

    [JsonIgnore]
    public string StatusText
    {
        get
        {
            // Checks run in priority order: offline wins over everything, then not in voice; only
            // members in voice consult Connection. For example, Online true, InVoice true and
            // Connection "" fall through to the default in-channel text.
            if (!Online) return "offline";
            if (!InVoice) return "veebis";
            return Connection switch
            {
                "connected" => "häälkanalis",
                "connecting" => "ühendub...",
                "failed" => "ühendus katkes",
                _ => "häälkanalis",
            };
        }
    }

    /// <summary>
    /// These fields start non-null, and Volume starts at 1.0, the top of its 0..1 range.
    /// </summary>
    private string _displayName = "";
    private string _connection = "";
    private double _volume = 1.0;
}
