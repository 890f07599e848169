/*
 * Tests Settings through settings.json in the current profile folder. The tests check that values
 * survive a save and reload, that bad or out-of-range values are repaired on load, that profile
 * names are cleaned, that a delayed save started before a profile switch ends with the new
 * profile's values on disk, and that only the session is cleared. Reloading works by calling
 * UseProfile, after which Current reads the file again, so each test writes its JSON first and
 * then reads a fresh instance.
 */
using System.IO;
using LightVoice.Services;

namespace LightVoice.Tests;

public class SettingsTests
{
    private static string FilePath => Path.Combine(Settings.Folder, "settings.json");

    /// <summary>Drops the cached settings so the next read loads settings.json again.</summary>
    private static Settings Reload(string profile = TestSetup.Profile)
    {
        Settings.UseProfile(profile);
        return Settings.Current;
    }

    private static Settings LoadFrom(string json, string profile = TestSetup.Profile)
    {
        Settings.UseProfile(profile);
        // The profile folder may not exist yet, and File.WriteAllText does not create folders.
        Directory.CreateDirectory(Settings.Folder);
        File.WriteAllText(FilePath, json);
        return Reload(profile);
    }

    [Fact]
    public void SavedSettingsComeBackAfterReload()
    {
        var s = LoadFrom("{}");
        s.ServerUrl = "http://localhost:8080";
        s.DisplayName = "Mari";
        s.Token = "abc";
        s.StartMinimized = true;
        s.LastChannel = 12;
        s.SaveNow();

        var again = Reload();
        // A different instance proves the values came back from the file rather than from the
        // cached object.
        Assert.NotSame(s, again);
        Assert.Equal(("http://localhost:8080", "Mari", "abc", true, 12),
            (again.ServerUrl, again.DisplayName, again.Token, again.StartMinimized, again.LastChannel));
    }

    [Theory]
    [InlineData("  ", "https://voice.example")]
    [InlineData("chat.example.org/", "https://chat.example.org")]
    [InlineData("http://localhost:8080/", "http://localhost:8080")]
    public void LoadRepairsTheServerAddress(string saved, string expected)
    {
        var s = LoadFrom($"{{\"server_url\":\"{saved}\"}}");
        Assert.Equal(expected, s.ServerUrl);
    }

    [Fact]
    public void LoadRepairsValuesOutOfRange()
    {
        // Every value here is unknown or out of range, and the asserts show the repairs: the
        // unknown mode becomes vad, numbers are clamped to their nearest bound (vad_threshold 9 to
        // 0.5, bitrate 1 to 8000, vad_release_ms 99999 to 2000), and with no key, mouse button or
        // key name set the push-to-talk key falls back to 0x56 named "V".
        var s = LoadFrom("""
            {"input_mode":"loud","vad_threshold":9,"noise_strength":-1,"output_gain":5,
             "bitrate":1,"vad_release_ms":99999,"ptt_key":0,"ptt_mouse":0,"ptt_key_name":""}
            """);
        Assert.Equal("vad", s.InputMode);
        Assert.Equal(0.5, s.VadThreshold);
        Assert.Equal(0.0, s.NoiseStrength);
        Assert.Equal(2.0, s.OutputGain);
        Assert.Equal(8000, s.Bitrate);
        Assert.Equal(2000, s.VadReleaseMs);
        Assert.Equal((0x56, "V"), (s.PttKey, s.PttKeyName));
    }

    [Fact]
    public void UnreadableFileGivesDefaults()
    {
        // Malformed JSON does not throw; loading falls back to defaults, seen here in the server
        // address and Remember.
        var s = LoadFrom("{ not json");
        Assert.Equal("https://voice.example", s.ServerUrl);
        Assert.True(s.Remember);
    }

    [Fact]
    public void UseProfileDropsUnsafeCharacters()
    {
        try
        {
            // Dots, slashes and the space are removed, leaving "werk", and the folder becomes
            // LightVoice/profiles/werk.
            Settings.UseProfile("../we rk/");
            Assert.Equal("werk", Settings.Profile);
            Assert.EndsWith(Path.Combine("LightVoice", "profiles", "werk"), Settings.Folder);

            // A name with nothing safe in it leaves the profile as it was.
            Settings.UseProfile("../");
            Assert.Equal("werk", Settings.Profile);
        }
        finally { Settings.UseProfile(TestSetup.Profile); }
    }

    [Fact]
    public void DelayedSaveAfterProfileSwitchWritesTheNewSettings()
    {
        try
        {
            // The first profile's save is still pending when the profile switches to
            // "tests-second"; the sleep gives the delayed saves time to run before the second
            // profile's file is read back.
            LoadFrom("{}").Save();
            var second = LoadFrom("{}", "tests-second");
            second.DisplayName = "Jüri";
            second.Save();
            Thread.Sleep(1500);

            Assert.Equal("Jüri", Reload("tests-second").DisplayName);
        }
        finally { Settings.UseProfile(TestSetup.Profile); }
    }

    [Fact]
    public void PeerVolumeIsClampedAndDefaultsToFull()
    {
        var s = LoadFrom("{}");
        // Stored volumes are clamped to 0 through 2, and a peer with no saved volume reads as 1.0.
        s.SetPeerVolume(7, 5.0);
        s.SetPeerVolume(8, -1.0);
        Assert.Equal(2.0, s.GetPeerVolume(7));
        Assert.Equal(0.0, s.GetPeerVolume(8));
        Assert.Equal(1.0, s.GetPeerVolume(9));
    }

    [Fact]
    public void ClearSessionForgetsOnlyTheSession()
    {
        // ClearSession removes the token and user id but keeps the email and server address, and
        // the reload shows that the change was written to the file.
        var s = LoadFrom("""{"token":"abc","user_id":5,"email":"mari@example.org","server_url":"https://chat.example.org"}""");
        s.ClearSession();

        var again = Reload();
        Assert.Null(again.Token);
        Assert.Equal(0, again.UserId);
        Assert.Equal(("mari@example.org", "https://chat.example.org"), (again.Email, again.ServerUrl));
    }
}
