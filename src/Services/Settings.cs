/*
 * Holds user settings as one lazily loaded instance per profile, stored as indented JSON with
 * snake_case property names under the roaming application data folder. UseProfile moves the folder
 * to a filtered profiles subfolder and drops the cached instance, so the next Current read loads
 * from there. Load deserializes the file and Normalize repairs out-of-range values; a missing file
 * or any read failure yields defaults instead. Changes are written either at once by SaveNow,
 * through a temp file moved over the real one, or debounced through Save's shared timer. Gate
 * guards both the lazy load and that timer.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LightVoice.Services;

/// <summary>User settings, persisted in %AppData%\LightVoice\settings.json.</summary>
public sealed class Settings
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    /// <summary>
    /// Empty until UseProfile accepts a name; while it is empty, Folder stays the base LightVoice
    /// folder.
    /// </summary>
    public static string Profile { get; private set; } = "";

    private static string _folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LightVoice");

    public static string Folder => _folder;

    public static void UseProfile(string name)
    {
        // Keeps only letters, digits, '-' and '_', so "my profile!" becomes "myprofile" and no
        // path separators can reach the folder path; null is treated as empty.
        name = new string((name ?? "").Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
        // A name with nothing left after filtering is ignored, leaving the current profile and
        // folder unchanged.
        if (name.Length == 0) return;
        Profile = name;
        _folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                               "LightVoice", "profiles", name);
        // Dropping the cached instance makes the next Current read load settings.json from the new
        // folder.
        _current = null;
    }
    private static string FilePath => Path.Combine(Folder, "settings.json");

    private static Settings? _current;
    public static Settings Current
    {
        get
        {
            // Fast path without locking once loaded; the lock together with ??= makes concurrent
            // first readers run Load only once.
            if (_current != null) return _current;
            lock (Gate)
            {
                _current ??= Load();
            }
            return _current;
        }
    }

    private static Settings Load()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            if (File.Exists(FilePath))
            {
                var s = JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), JsonOpts);
                // A file containing just null deserializes to null and falls through to defaults,
                // like a missing file.
                if (s != null) { s.Normalize(); return s; }
            }
        }
        catch (Exception ex) { Log.Warn("Loading settings failed: " + ex.Message); }
        // Reached on a missing file, null content or any exception such as malformed JSON;
        // defaults still pass through Normalize.
        var fresh = new Settings();
        fresh.Normalize();
        return fresh;
    }

    /// <summary>Repairs obviously bad values left over from old or corrupted files.</summary>
    private void Normalize()
    {
        if (string.IsNullOrWhiteSpace(ServerUrl))
            ServerUrl = "https://voice.example";
        ServerUrl = ServerUrl.TrimEnd('/');
        if (!ServerUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            ServerUrl = "https://" + ServerUrl;

        // Any value other than the three known strings, including null, falls back to "vad".
        if (InputMode is not ("vad" or "ptt" or "open"))
            InputMode = "vad";

        // Each clamp keeps a stored value in range, e.g. a VadThreshold of 0.9 becomes 0.5 and a
        // Bitrate of 128000 becomes 96000.
        VadThreshold = Math.Clamp(VadThreshold, 0.005, 0.5);
        GateThreshold = Math.Clamp(GateThreshold, 0.0, 0.5);
        NoiseStrength = Math.Clamp(NoiseStrength, 0.0, 1.0);   // 0..1 (0%..100%)
        InputGain = Math.Clamp(InputGain, 0.0, 3.0);
        OutputGain = Math.Clamp(OutputGain, 0.0, 2.0);
        Bitrate = Math.Clamp(Bitrate, 8000, 96000);
        VadReleaseMs = Math.Clamp(VadReleaseMs, 50, 2000);

        // With neither a key nor a mouse button bound, the Ptt binding would have no trigger, so
        // the default key 0x56 named V is restored.
        if (PttKey <= 0 && PttMouse == 0) { PttKey = 0x56; PttKeyName = "V"; }
    }

    public void SaveNow()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            var tmp = FilePath + ".tmp";
            // Writing the whole text to settings.json.tmp first means settings.json is replaced
            // only by the move below; any error is logged, not thrown.
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOpts));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception ex) { Log.Warn("Saving settings failed: " + ex.Message); }
    }

    private static System.Threading.Timer? _saveTimer;
    /// <summary>Saves after a small delay so we are not writing on every slider tick.
    /// The timer saves Current, so it follows a profile switch.</summary>
    public void Save()
    {
        lock (Gate)
        {
            // One timer is shared by all instances; it is created disarmed, and each call re-arms
            // it for 800 ms, so a burst of calls gives one save 800 ms after the last.
            _saveTimer ??= new System.Threading.Timer(_ => Current.SaveNow(), null,
                Timeout.Infinite, Timeout.Infinite);
            _saveTimer.Change(800, Timeout.Infinite);
        }
    }

    // ---- values -------------------------------------------------------------
    [JsonPropertyName("server_url")] public string ServerUrl { get; set; } = "https://voice.example";
    [JsonPropertyName("token")] public string? Token { get; set; }
    [JsonPropertyName("user_id")] public int UserId { get; set; }
    [JsonPropertyName("display_name")] public string? DisplayName { get; set; }
    [JsonPropertyName("email")] public string? Email { get; set; }
    [JsonPropertyName("remember")] public bool Remember { get; set; } = true;

    [JsonPropertyName("input_device")] public string InputDevice { get; set; } = "default";
    [JsonPropertyName("output_device")] public string OutputDevice { get; set; } = "default";
    [JsonPropertyName("input_gain")] public double InputGain { get; set; } = 1.0;
    [JsonPropertyName("output_gain")] public double OutputGain { get; set; } = 1.0;

    [JsonPropertyName("input_mode")] public string InputMode { get; set; } = "vad";
    [JsonPropertyName("vad_threshold")] public double VadThreshold { get; set; } = 0.060;
    [JsonPropertyName("vad_release_ms")] public int VadReleaseMs { get; set; } = 350;
    [JsonPropertyName("ptt_key")] public int PttKey { get; set; } = 0x56;
    [JsonPropertyName("ptt_key_name")] public string PttKeyName { get; set; } = "V";
    [JsonPropertyName("ptt_mouse")] public int PttMouse { get; set; }

    // processing
    [JsonPropertyName("noise_suppression")] public bool NoiseSuppression { get; set; } = true;
    [JsonPropertyName("noise_strength")] public double NoiseStrength { get; set; } = 0.65;
    [JsonPropertyName("noise_gate")] public bool NoiseGate { get; set; } = true;
    [JsonPropertyName("gate_threshold")] public double GateThreshold { get; set; } = 0.035;
    [JsonPropertyName("high_pass")] public bool HighPass { get; set; } = true;
    [JsonPropertyName("echo_cancellation")] public bool EchoCancellation { get; set; } = true;
    [JsonPropertyName("auto_gain")] public bool AutoGain { get; set; } = true;
    [JsonPropertyName("bitrate")] public int Bitrate { get; set; } = 32000;
    [JsonPropertyName("dtx")] public bool Dtx { get; set; } = true;

    // behaviour
    [JsonPropertyName("start_minimized")] public bool StartMinimized { get; set; }
    [JsonPropertyName("minimize_to_tray")] public bool MinimizeToTray { get; set; } = true;
    [JsonPropertyName("close_to_tray")] public bool CloseToTray { get; set; } = true;
    [JsonPropertyName("start_with_windows")] public bool StartWithWindows { get; set; }
    [JsonPropertyName("auto_update")] public bool AutoUpdate { get; set; } = true;
    [JsonPropertyName("sounds")] public bool Sounds { get; set; } = true;

    [JsonPropertyName("last_channel")] public int LastChannel { get; set; }
    /// <summary>
    /// Keyed by the user id as a string, matching the JSON object keys; GetPeerVolume and
    /// SetPeerVolume convert the int id the same way.
    /// </summary>
    [JsonPropertyName("peer_volumes")] public Dictionary<string, double> PeerVolumes { get; set; } = new();

    /// <summary>
    /// Users without an entry play at unity volume 1.0.
    /// </summary>
    public double GetPeerVolume(int userId)
        => PeerVolumes.TryGetValue(userId.ToString(), out var v) ? v : 1.0;

    public void SetPeerVolume(int userId, double volume)
    {
        // Clamped to 0..2, so 2.5 is stored as 2.0, then persisted through the debounced Save.
        PeerVolumes[userId.ToString()] = Math.Clamp(volume, 0.0, 2.0);
        Save();
    }

    public void ClearSession()
    {
        Token = null;
        UserId = 0;
        // Saved immediately rather than debounced so the cleared token is on disk at once.
        SaveNow();
    }

    /// <summary>
    /// Shared lock for the lazy load in Current and for creating and re-arming the save timer.
    /// </summary>
    private static readonly object Gate = new();
}
