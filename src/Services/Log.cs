using System.Collections.Concurrent;
using System.IO;
using System.Text;

namespace LightVoice.Services;

/// <summary>
/// Simple file logger. For a desktop chat client this is exactly the right amount of
/// machinery: text file, size limit, no telemetry. If a user reports "it froze" this
/// is what they send us.
///
/// Writes are buffered and flushed every two seconds, so callers on the UI thread
/// never wait for the disk.
/// </summary>
public static class Log
{
    private const long MaxBytes = 512 * 1024;
    private const int MaxBufferedLines = 2000;
    private static readonly object Gate = new();
    private static readonly Queue<string> Buffer = new();
    private static readonly System.Threading.Timer Flusher;
    private static string? _path;

    static Log() => Flusher = new System.Threading.Timer(_ => Flush(), null, 2000, 2000);

    private static string FilePath
    {
        get
        {
            // The path is resolved lazily; the first flush creates the settings folder.
            if (_path != null) return _path;
            var folder = Settings.Folder;
            Directory.CreateDirectory(folder);
            _path = Path.Combine(folder, "lightvoice.log");
            return _path;
        }
    }

    // Debug-level detail; off by default.
    public static bool Verbose { get; set; }

    public static void Debug(string msg) { if (Verbose) Write("DBG", msg); }
    public static void Info(string msg) => Write("INF", msg);
    public static void Warn(string msg) => Write("WRN", msg);
    public static void Error(string msg) => Write("ERR", msg);

    public static void Error(string msg, Exception ex) => Write("ERR", msg + " :: " + Describe(ex));

    /// <summary>Type, message and the first few stack frames - typed exceptions carry
    /// everything needed to diagnose without the volume of a full trace.</summary>
    public static string Describe(Exception ex)
    {
        var sb = new StringBuilder();
        var e = ex;
        // Up to five exceptions of the inner chain are named, but only the outermost stack trace
        // is included, trimmed to four lines.
        for (var depth = 0; e != null && depth < 5; e = e.InnerException, depth++)
        {
            if (depth > 0) sb.Append("  <- ");
            sb.Append(e.GetType().Name).Append(": ").Append(e.Message);
        }
        if (ex.StackTrace != null)
        {
            var frames = ex.StackTrace.Split('\n').Take(4);
            sb.Append("\n    ").Append(string.Join("\n    ", frames.Select(f => f.Trim())));
        }
        return sb.ToString();
    }

    private static void Write(string level, string msg)
    {
        var line = $"{DateTime.Now:HH:mm:ss.fff} {level} {msg}";
        lock (Gate)
        {
            Buffer.Enqueue(line);
            // Bound memory if the disk is unwritable and the timer has nowhere to send to.
            while (Buffer.Count > MaxBufferedLines) Buffer.Dequeue();
        }
    }

    public static void Flush()
    {
        string[] lines;
        lock (Gate)
        {
            // The buffer is swapped out under the lock and written outside it, so Write never
            // waits on file I/O.
            if (Buffer.Count == 0) return;
            lines = Buffer.ToArray();
            Buffer.Clear();
        }
        try
        {
            var path = FilePath;
            var info = new FileInfo(path);
            // Size is checked before appending, so the live file can exceed 512 KB by one batch.
            // Only one backup (".1") is kept, and it is replaced on each rotation.
            if (info.Exists && info.Length > MaxBytes)
            {
                var backup = path + ".1";
                if (File.Exists(backup)) File.Delete(backup);
                File.Move(path, backup);
            }
            var sb = new StringBuilder(lines.Length * 64);
            foreach (var l in lines) sb.AppendLine(l);
            File.AppendAllText(path, sb.ToString(), Encoding.UTF8);
        }
        catch
        {
            // Logging must never crash the app. The batch goes back in front of newer lines for
            // the next flush; Write's bound keeps the buffer small while the disk stays unwritable.
            lock (Gate)
            {
                var newer = Buffer.ToArray();
                Buffer.Clear();
                foreach (var l in lines.Concat(newer).TakeLast(MaxBufferedLines)) Buffer.Enqueue(l);
            }
        }
    }

    public static void Shutdown()
    {
        // Flush runs before the timer is disposed so lines still buffered reach the file.
        Flush();
        Flusher.Dispose();
    }

    public static string? LogFilePath => FilePath;
}
