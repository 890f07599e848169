/*
 * Copies a stream into an HTTP request body in 80 KB chunks, reporting the fraction sent after
 * each chunk. The length is fixed at construction and also serves as the body's declared length.
 */
using System.IO;
using System.Net;
using System.Net.Http;
namespace LightVoice.Services;

/// <summary>
/// An upload body that reports how much of it has been sent, as a fraction
/// from 0 to 1.
/// </summary>
public sealed class ProgressStreamContent : HttpContent
{
    private const int BufferSize = 81920;

    private readonly Stream _stream;
    private readonly IProgress<double>? _progress;
    private readonly long _length;

    public ProgressStreamContent(Stream stream, IProgress<double>? progress)
    {
        _stream = stream;
        _progress = progress;
        // -1 marks an unseekable stream: TryComputeLength then declares no length, and only the
        // final 1.0 is reported.
        _length = stream.CanSeek ? stream.Length : -1;
    }

    protected override async Task SerializeToStreamAsync(Stream target, TransportContext? context)
    {
        var buffer = new byte[BufferSize];
        long sent = 0;
        int read;
        while ((read = await _stream.ReadAsync(buffer)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read));
            sent += read;
            // With 1000 bytes and 400 sent, this reports 0.4.
            if (_progress != null && _length > 0)
                _progress.Report(Math.Min(1.0, sent / (double)_length));
        }
        // Completion is reported even for zero-length or unseekable streams.
        _progress?.Report(1.0);
    }

    protected override bool TryComputeLength(out long length)
    {
        length = _length;
        return _length >= 0;
    }
}
