using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LightVoice.Services;

/// <summary>
/// Shrinks screenshots and photos before they are uploaded. A screenshot taken at
/// native resolution is often several megabytes, which is slow to send and slower
/// for everyone else to download. Resizing to a sensible maximum and recompressing
/// makes sharing feel instant while looking identical in the chat.
///
/// GIFs are left alone: re-encoding them would strip the animation.
/// </summary>
public static class ImageOptimizer
{
    // 1920 px keeps a 4K desktop screenshot crisp while still cutting the file by
    // an order of magnitude. JPEG at 82 is the usual sweet spot for photographs.
    // PNG is kept when the source has transparency, since JPEG cannot represent it.
    private const int MaxEdge = 1920;
    private const int JpegQuality = 82;

    // Files this small are not worth the decode-encode round trip.
    private const long SkipUnderBytes = 200 * 1024;

    // Profile pictures are rendered tiny, so they are resized and recompressed
    // hard, regardless of the shared-image skip threshold.
    private const int AvatarEdge = 256;

    /// <summary>Extensions treated as images.</summary>
    private static readonly string[] ImageExtensions =
        { ".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp" };

    /// <summary>True when the file extension is one of the known image types.</summary>
    public static bool LooksLikeImage(string? path) =>
        ImageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>
    /// Width and Height are 0 whenever the image could not be decoded. IsTempFile marks Path as a
    /// file this class wrote to the temp folder, separate from the user's original.
    /// </summary>
    public sealed record Result(
        string Path,        // file to upload (temp file if optimised)
        string FileName,    // name to show/send
        int Width,
        int Height,
        long Size,          // bytes of the file that will be uploaded
        bool Optimised,
        long OriginalSize,
        bool IsTempFile);

    /// <summary>Prepares an image for upload. Always returns a usable result.</summary>
    public static Result Prepare(string path)
    {
        var original = new FileInfo(path);
        var name = original.Name;
        // Non-image files pass through untouched with 0x0 dimensions.
        if (!LooksLikeImage(path))
            return new(path, name, 0, 0, original.Length, false, original.Length, false);

        // GIFs keep their original path and size; only the dimensions are read.
        if (Path.GetExtension(path).Equals(".gif", StringComparison.OrdinalIgnoreCase))
            return WithDimensions(path, name, original.Length);

        try
        {
            var frame = LoadFrame(path);
            var width = frame.PixelWidth;
            var height = frame.PixelHeight;
            var needsResize = width > MaxEdge || height > MaxEdge;

            // Within bounds and under 200 KB: uploaded as is, with no temp file.
            if (!needsResize && original.Length < SkipUnderBytes)
                return new(path, name, width, height, original.Length, false, original.Length, false);

            BitmapSource output = frame;
            if (needsResize)
            {
                // The longer edge becomes exactly MaxEdge and the aspect ratio is kept. For
                // example, 3840x2160 gives scale 0.5 and 1920x1080, and 1080x2400 gives scale 0.8
                // and 864x1920.
                var scale = MaxEdge / (double)Math.Max(width, height);
                output = new TransformedBitmap(frame, new ScaleTransform(scale, scale));
                output.Freeze();
                // Dimensions are re-read from the scaled bitmap so the result reports what is
                // actually uploaded, rounding included.
                width = output.PixelWidth;
                height = output.PixelHeight;
            }

            // Alpha is judged from the decoded source format. Indexed8 is counted as alpha, so
            // palette images stay PNG.
            var hasAlpha = HasAlpha(frame.Format);
            var extension = hasAlpha ? ".png" : ".jpg";
            // Twelve hex characters of a GUID keep concurrent uploads from writing to the same
            // temp file.
            var temp = Path.Combine(Path.GetTempPath(),
                $"lightvoice-{Guid.NewGuid().ToString("N")[..12]}{extension}");

            BitmapEncoder encoder = hasAlpha
                ? new PngBitmapEncoder()
                : new JpegBitmapEncoder { QualityLevel = JpegQuality };
            encoder.Frames.Add(BitmapFrame.Create(output));
            using (var stream = File.Create(temp)) encoder.Save(stream);

            var newSize = new FileInfo(temp).Length;
            // When no resize was needed and recompressing did not shrink the file, the original
            // wins. A resized image is kept even if its bytes grew, because its pixel size still
            // dropped.
            if (newSize >= original.Length && !needsResize)
            {
                TryDelete(temp);
                return new(path, name, width, height, original.Length, false, original.Length, false);
            }

            // The extension follows the new encoding, e.g. "shot.bmp" becomes "shot.jpg".
            var outputName = Path.GetFileNameWithoutExtension(name) + extension;
            Log.Info($"Image optimised: {name} {original.Length / 1024} KB -> {newSize / 1024} KB ({width}x{height})");
            return new(temp, outputName, width, height, newSize, true, original.Length, true);
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not optimise {name}: {ex.Message}");
            return new(path, name, 0, 0, original.Length, false, original.Length, false);
        }
    }

    /// <summary>
    /// Prepares a profile picture. The picture is cropped to a centred square and
    /// resized to at most <see cref="AvatarEdge"/> pixels, sent as JPEG, and always
    /// uploaded - including when the source is already small.
    /// </summary>
    public static Result PrepareAvatar(string path)
    {
        // There is no try/catch here, unlike Prepare, so decode or write failures reach the
        // caller.
        var original = new FileInfo(path);
        var frame = LoadFrame(path);

        // Centre-crop to a square first, then scale down. Cropping before resizing
        // keeps the subject in the middle; resizing first would squash wide images.
        var edge = Math.Min(frame.PixelWidth, frame.PixelHeight);
        // The offsets centre the square. 1200x800 gives edge 800 at (200, 0), and 800x1200 gives
        // edge 800 at (0, 200).
        var cropped = new CroppedBitmap(
            frame,
            new Int32Rect((frame.PixelWidth - edge) / 2, (frame.PixelHeight - edge) / 2, edge, edge));
        cropped.Freeze();

        BitmapSource output = cropped;
        if (edge > AvatarEdge)
        {
            // For example, an 800 px square gives scale 0.32 and 256x256. Squares already at or
            // under 256 px are only re-encoded.
            var scale = AvatarEdge / (double)edge;
            output = new TransformedBitmap(cropped, new ScaleTransform(scale, scale));
            output.Freeze();
        }

        var temp = Path.Combine(Path.GetTempPath(),
            "lightvoice-avatar-" + Guid.NewGuid().ToString("N")[..12] + ".jpg");
        // Always JPEG, so any transparency in the source is not carried over.
        var encoder = new JpegBitmapEncoder { QualityLevel = 88 };
        encoder.Frames.Add(BitmapFrame.Create(output));
        using (var stream = File.Create(temp)) encoder.Save(stream);

        var newSize = new FileInfo(temp).Length;
        Log.Info($"Avatar prepared: {original.Name} {original.Length / 1024} KB -> {newSize / 1024} KB ({output.PixelWidth}x{output.PixelHeight})");
        return new(temp, "avatar.jpg", output.PixelWidth, output.PixelHeight, newSize, true, original.Length, true);
    }

    private static Result WithDimensions(string path, string name, long size)
    {
        try
        {
            var frame = LoadFrame(path);
            return new(path, name, frame.PixelWidth, frame.PixelHeight, size, false, size, false);
        }
        catch { return new(path, name, 0, 0, size, false, size, false); }
    }

    private static BitmapFrame LoadFrame(string path)
    {
        using var stream = File.OpenRead(path);
        // OnLoad decodes fully before the stream is disposed, so the file is not held open
        // afterwards. PreservePixelFormat keeps the source format that HasAlpha inspects.
        var decoder = BitmapDecoder.Create(stream,
            BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
            BitmapCacheOption.OnLoad);
        var frame = decoder.Frames[0];
        // Frozen so the frame can be used from threads other than the one that decoded it.
        frame.Freeze();
        return frame;
    }

    private static bool HasAlpha(PixelFormat format) =>
        format == PixelFormats.Bgra32 || format == PixelFormats.Pbgra32 ||
        format == PixelFormats.Prgba64 || format == PixelFormats.Rgba64 ||
        format == PixelFormats.Rgba128Float || format == PixelFormats.Indexed8;

    /// <summary>
    /// Writes the image currently on the clipboard to a temp file so it can be staged
    /// and uploaded like any other attachment. Returns null if there is no image.
    /// </summary>
    public static string? SaveClipboardImage()
    {
        try
        {
            if (!System.Windows.Clipboard.ContainsImage()) return null;
            var source = System.Windows.Clipboard.GetImage();
            if (source == null) return null;

            // The name has millisecond resolution, so a second paste does not overwrite the first.
            var temp = Path.Combine(Path.GetTempPath(),
                $"lightvoice-paste-{DateTime.Now:yyyyMMdd-HHmmss-fff}.png");
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            using var stream = File.Create(temp);
            encoder.Save(stream);
            return temp;
        }
        catch (Exception ex)
        {
            Log.Warn("Could not read the image from the clipboard: " + ex.Message);
            return null;
        }
    }

    public static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    public static string HumanSize(long bytes)
    {
        // MB shows one decimal, while KB uses integer division. For example, 1536 gives "1 KB" and
        // 1572864 gives "1.5 MB".
        if (bytes >= 1024 * 1024) return (bytes / 1048576.0).ToString("0.#") + " MB";
        if (bytes >= 1024) return (bytes / 1024).ToString() + " KB";
        return bytes.ToString() + " B";
    }
}
