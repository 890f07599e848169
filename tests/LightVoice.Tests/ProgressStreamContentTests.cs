/*
 * Tests ProgressStreamContent, which sends a stream as HTTP content and reports the fraction sent
 * to an IProgress<double>. With a known length it reports after each copied chunk and once more at
 * the end; with an unknown length it reports only the end. The synchronous Recorder makes the list
 * of reported values complete as soon as the copy returns.
 */
using System.IO;
using System.IO.Compression;
using LightVoice.Services;

namespace LightVoice.Tests;

public class ProgressStreamContentTests
{
    /// <summary>Reports on the caller's thread, so the list is complete when the copy ends.</summary>
    private sealed class Recorder : IProgress<double>
    {
        public List<double> Values { get; } = new();
        public void Report(double value) => Values.Add(value);
    }

    [Fact]
    public async Task ReportsFractionsAndTheFinalOne()
    {
        var data = new byte[200_000];
        Random.Shared.NextBytes(data);
        var progress = new Recorder();
        using var content = new ProgressStreamContent(new MemoryStream(data), progress);
        using var sent = new MemoryStream();

        await content.CopyToAsync(sent);

        Assert.Equal(data, sent.ToArray());
        Assert.Equal(200_000, content.Headers.ContentLength);
        // Copying in 81920-byte chunks, 200000 bytes arrive at 81920, 163840 and 200000, giving
        // 0.4096, 0.8192 and 1.0, and one more 1.0 follows when the copy finishes.
        Assert.Equal(new[] { 81920 / 200_000.0, 163840 / 200_000.0, 1.0, 1.0 }, progress.Values);
    }

    [Fact]
    public async Task UnknownLengthReportsOnlyTheEnd()
    {
        var packed = new MemoryStream();
        using (var gz = new GZipStream(packed, CompressionMode.Compress, leaveOpen: true))
            gz.Write(new byte[100_000]);
        packed.Position = 0;
        var progress = new Recorder();
        // A decompressing GZipStream cannot give its length, so ContentLength stays null and no
        // fraction can be worked out until the stream ends.
        using var content = new ProgressStreamContent(new GZipStream(packed, CompressionMode.Decompress), progress);
        using var sent = new MemoryStream();

        await content.CopyToAsync(sent);

        Assert.Equal(100_000, sent.Length);
        Assert.Null(content.Headers.ContentLength);
        Assert.Equal(new[] { 1.0 }, progress.Values);
    }
}
