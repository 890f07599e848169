/*
 * Exercises the static Log through the file it writes, covering Verbose filtering, flushing
 * buffered lines, rotating a large file to a ".1" backup and describing exception chains. The
 * tests share one log file under the settings folder, so the first marks its lines with a fresh id
 * that earlier output cannot match.
 */
using System.IO;
using LightVoice.Services;

namespace LightVoice.Tests;

public class LogTests
{
    private static string Read() => File.ReadAllText(Log.LogFilePath!);

    [Fact]
    public void FlushWritesTheBufferedLines()
    {
        var id = Guid.NewGuid().ToString("N");
        // With Verbose off, Debug lines are dropped while Warn lines are written with the "WRN"
        // prefix checked below.
        Log.Verbose = false;
        Log.Debug("hidden " + id);
        Log.Warn("shown " + id);
        Log.Flush();

        var text = Read();
        Assert.Contains("WRN shown " + id, text);
        Assert.DoesNotContain("hidden " + id, text);
        Assert.StartsWith(Settings.Folder, Log.LogFilePath);
    }

    [Fact]
    public void BigFileRotatesToBackup()
    {
        var path = Log.LogFilePath!;
        // Empties the buffer first, so the file made after rotation holds only the one new line
        // and stays under 1024 bytes.
        Log.Flush();
        // One byte over 512 KiB; the test expects this size to move the whole file unchanged to
        // path.1 on the next write.
        File.WriteAllText(path, new string('x', 512 * 1024 + 1));
        Log.Info("after rotation");
        Log.Flush();

        Assert.Equal(512 * 1024 + 1, new FileInfo(path + ".1").Length);
        Assert.Contains("INF after rotation", Read());
        Assert.True(new FileInfo(path).Length < 1024);
    }

    [Fact]
    public void DescribeNamesTheInnerChain()
    {
        Exception caught;
        try { throw new InvalidOperationException("outer", new IOException("inner", new TimeoutException("root"))); }
        catch (Exception ex) { caught = ex; }

        var text = Log.Describe(caught);
        // Expected shape: each exception as "Type: message", outermost first, joined by two spaces
        // and "<- ", then a newline and an indented stack frame.
        Assert.StartsWith("InvalidOperationException: outer  <- IOException: inner  <- TimeoutException: root\n    at ", text);
    }
}
