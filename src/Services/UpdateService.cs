/*
 * Drives a self-update in three steps: CheckAsync reads latest.json from the configured server and
 * keeps the manifest when its version is newer than the running one, DownloadAsync streams the
 * ZIP, checks its SHA-256 when one is given and extracts it into a staging folder, and
 * ApplyAndRestart writes and starts a cmd script that copies the staged files over the install
 * folder once this process has exited. HasStagedUpdate, ClearStaged and CanSelfUpdate let callers
 * inspect or discard staged files and test whether the install folder is writable. Downloads and
 * staging live under the local application data folder and persist between runs.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using LightVoice.Models;

namespace LightVoice.Services;

/// <summary>Checks, downloads and installs updates from the server's <c>updates</c> folder.</summary>
public sealed class UpdateService
{
    private readonly ApiClient _api;

    public UpdateManifest? Available { get; private set; }

    public UpdateService(ApiClient api) { _api = api; }

    private static string UpdatesDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LightVoice", "updates");
    private static string StagingDir => Path.Combine(UpdatesDir, "staging");
    /// <summary>Where the running executable lives (so an update lands in the right place).</summary>
    public static string InstallDir => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

    /// <summary>Returns the manifest when the server has something newer, otherwise null.</summary>
    public async Task<UpdateManifest?> CheckAsync(CancellationToken ct = default)
    {
        var url = Settings.Current.ServerUrl.TrimEnd('/') + "/updates/latest.json";
        var manifest = await _api.FetchManifestAsync(url, ct);
        // A missing manifest or an empty version means no update.
        if (manifest == null || string.IsNullOrWhiteSpace(manifest.Version)) return null;

        if (!Version.TryParse(NormalizeVersion(manifest.Version), out var remote))
        {
            Log.Warn("Cannot parse the manifest version: " + manifest.Version);
            return null;
        }

        var current = App.CurrentVersion;
        // Only a strictly newer server version counts; an equal or older one is logged and
        // ignored.
        if (remote <= current)
        {
            Log.Info($"No update available (server {remote}, current {current})");
            return null;
        }
        if (string.IsNullOrWhiteSpace(manifest.Url))
        {
            Log.Warn("The manifest has no download URL");
            return null;
        }

        Log.Info($"Update {remote} available (current {current})");
        // Available is set only here and is not reset by later checks that find nothing.
        Available = manifest;
        return manifest;
    }

    // "1.4" -> "1.4.0", "1.4.2" stays as it is
    private static string NormalizeVersion(string v)
    {
        // A leading v is stripped, so "v1.4" becomes "1.4.0" and "2" becomes "2.0.0"; four or more
        // parts are left as they are.
        v = v.Trim().TrimStart('v', 'V');
        return v.Split('.', StringSplitOptions.RemoveEmptyEntries).Length switch
        {
            1 => v + ".0.0",
            2 => v + ".0",
            _ => v
        };
    }

    /// <summary>Downloads and extracts the update. Reports percentage 0‥1 through progress.</summary>
    public async Task<bool> DownloadAsync(
        UpdateManifest manifest,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        Directory.CreateDirectory(UpdatesDir);
        var zipPath = Path.Combine(UpdatesDir, $"LightVoice-{manifest.Version}.zip");

        try
        {
            // ResponseHeadersRead lets the body stream in chunks instead of being buffered whole;
            // ending this block closes the ZIP file before it is hashed and extracted.
            using (var res = await _api.RawClient.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                res.EnsureSuccessStatusCode();
                // Falls back to the manifest size when the server sends no Content-Length; with
                // neither, no progress is reported.
                var total = res.Content.Headers.ContentLength ?? manifest.Size;
                await using var src = await res.Content.ReadAsStreamAsync(ct);
                await using var dst = File.Create(zipPath);

                var buffer = new byte[81920];
                long read = 0;
                int n;
                while ((n = await src.ReadAsync(buffer, ct)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                    read += n;
                    // E.g. 20 MB read of 80 MB reports 0.25; capped at 1.0 if more arrives than
                    // announced.
                    if (total > 0) progress?.Report(Math.Min(1.0, read / (double)total));
                }
            }

            if (!string.IsNullOrWhiteSpace(manifest.Sha256))
            {
                var hash = await ComputeSha256Async(zipPath, ct);
                // ComputeSha256Async returns lowercase hex and the comparison ignores case, so an
                // uppercase digest in the manifest still matches; on mismatch the ZIP is deleted.
                if (!string.Equals(hash, manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    Log.Error($"Update checksum mismatch. Expected {manifest.Sha256}, got {hash}");
                    TryDelete(zipPath);
                    return false;
                }
            }
            else
            {
                Log.Warn("The manifest has no sha256 - the update cannot be verified");
            }

            // Earlier staging contents are wiped so files from another version cannot mix into
            // this one.
            if (Directory.Exists(StagingDir)) Directory.Delete(StagingDir, recursive: true);
            Directory.CreateDirectory(StagingDir);
            ZipFile.ExtractToDirectory(zipPath, StagingDir, overwriteFiles: true);

            // the ZIP may have its files in a root folder - flatten
            var entries = Directory.GetFileSystemEntries(StagingDir);
            // Flattening happens only when the single entry is a folder and LightVoice.exe is not
            // already at the top; its contents move up and the emptied folder is removed.
            if (entries.Length == 1 && Directory.Exists(entries[0]) &&
                !File.Exists(Path.Combine(StagingDir, "LightVoice.exe")))
            {
                var inner = entries[0];
                foreach (var e in Directory.GetFileSystemEntries(inner))
                {
                    var dest = Path.Combine(StagingDir, Path.GetFileName(e));
                    if (Directory.Exists(e)) Directory.Move(e, dest);
                    else File.Move(e, dest);
                }
                Directory.Delete(inner, recursive: true);
            }

            // HasStagedUpdate checks for this same file, so a staging folder without it never
            // counts as a pending update.
            if (!File.Exists(Path.Combine(StagingDir, "LightVoice.exe")))
            {
                Log.Error("The update ZIP does not contain LightVoice.exe");
                return false;
            }

            TryDelete(zipPath);
            Log.Info("Update downloaded and extracted: " + manifest.Version);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation removes the partial ZIP and reports failure without logging an error.
            TryDelete(zipPath);
            return false;
        }
        catch (Exception ex)
        {
            Log.Error("Downloading the update failed", ex);
            TryDelete(zipPath);
            return false;
        }
    }

    /// <summary>
    /// Writes the installer script and starts it. The script waits until this process has
    /// really exited, copies the new files over, then launches the new version.
    /// The caller must close the application right after this returns true.
    /// </summary>
    public bool ApplyAndRestart()
    {
        // Needs the staging folder produced by DownloadAsync.
        if (!Directory.Exists(StagingDir)) return false;

        // The script polls for this process id to learn when the app has exited.
        var pid = Environment.ProcessId;
        var bat = Path.Combine(UpdatesDir, "apply-update.cmd");
        var exe = Path.Combine(InstallDir, "LightVoice.exe");

        var sb = new StringBuilder();
        sb.AppendLine("@echo off");
        // The script is written as UTF-8 (no BOM), so cmd must read it as such, not in the OEM
        // code page, or paths with non-ASCII characters are garbled.
        sb.AppendLine("chcp 65001 >nul");
        sb.AppendLine("setlocal");
        sb.AppendLine("rem LightVoice uuenduse paigaldaja - genereeritud automaatselt");
        sb.AppendLine();
        sb.AppendLine("rem Oota, kuni rakendus on taielikult kinni (max ~30 s)");
        sb.AppendLine("set /a tries=0");
        sb.AppendLine(":wait");
        // find fails when the PID is absent from tasklist's output, so errorlevel 1 means the
        // process is gone and copying can start.
        sb.AppendLine($"tasklist /FI \"PID eq {pid}\" /NH 2>nul | find \"{pid}\" >nul");
        sb.AppendLine("if errorlevel 1 goto copy");
        sb.AppendLine("set /a tries+=1");
        // After 60 polls, each paused about a second by the two-ping delay, the copy starts
        // anyway.
        sb.AppendLine("if %tries% GEQ 60 goto copy");
        sb.AppendLine("ping -n 2 127.0.0.1 >nul");
        sb.AppendLine("goto wait");
        sb.AppendLine();
        sb.AppendLine(":copy");
        // /E copies subfolders, /IS and /IT include files robocopy would otherwise skip as same or
        // tweaked, and /R:4 /W:1 retry a locked file four times one second apart.
        sb.AppendLine($"robocopy \"{StagingDir}\" \"{InstallDir}\" /E /IS /IT /R:4 /W:1 /NFL /NDL /NJH /NJS /NP >nul");
        // robocopy exit codes of 8 and above signal failure; lower codes report files copied or
        // nothing to copy.
        sb.AppendLine("if errorlevel 8 goto failed");
        sb.AppendLine();
        sb.AppendLine($"rmdir /S /Q \"{StagingDir}\" >nul 2>&1");
        sb.AppendLine($"start \"\" \"{exe}\"");
        sb.AppendLine("goto done");
        sb.AppendLine();
        sb.AppendLine(":failed");
        // On failure the installed version is started again and the staging folder is left in
        // place.
        sb.AppendLine($"start \"\" \"{exe}\"");
        sb.AppendLine();
        sb.AppendLine(":done");
        // %~f0 is the script's own full path, so it deletes itself when done.
        sb.AppendLine("del \"%~f0\" >nul 2>&1");

        try
        {
            File.WriteAllText(bat, sb.ToString(), Encoding.Default);
            // The hidden cmd keeps running after this process exits, which is what the script's
            // wait loop depends on.
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c \"{bat}\"",
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = false
            });
            Log.Info("Update installer started, application is closing");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("Installing the update failed", ex);
            return false;
        }
    }

    /// <summary>Whether a downloaded and extracted update is waiting to be installed.</summary>
    public static bool HasStagedUpdate()
        => Directory.Exists(StagingDir) && File.Exists(Path.Combine(StagingDir, "LightVoice.exe"));

    /// <summary>Removes the previously downloaded version (on startup).</summary>
    public static void ClearStaged()
    {
        try { if (Directory.Exists(StagingDir)) Directory.Delete(StagingDir, recursive: true); }
        catch (Exception ex) { Log.Warn("Removing the old staged update: " + ex.Message); }
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        await using var fs = File.OpenRead(path);
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(fs, ct);
        // Lowercase hex, 64 characters for a SHA-256 digest, as compared in DownloadAsync.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static void TryDelete(string path)
    {
        // Errors are swallowed because the deletion is only cleanup.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// Whether the install directory is writable. Installs under Program Files etc.
    /// need admin rights for auto-update - in that case we point the user at the download page.
    /// </summary>
    public static bool CanSelfUpdate()
    {
        try
        {
            var probe = Path.Combine(InstallDir, ".lv-write-test");
            // Any exception while writing or deleting the probe, such as access being denied,
            // returns false, since the installer script's copy would need the same write access.
            File.WriteAllText(probe, "x");
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }
}
