using System.Globalization;

namespace LightVoice.Services;

/// <summary>
/// Locale-aware string helpers for the Estonian client.
///
/// C#'s <see cref="StringComparer.OrdinalIgnoreCase"/> compares by raw code point, so
/// it puts every "Ä"/"š"/"ž" after "Z". Names are sorted with the Estonian culture's
/// rules instead.
/// </summary>
public static class Lang
{
    /// <summary>Estonian culture, falling back gracefully so the app still runs on
    /// systems that do not ship the et-EE culture data.</summary>
    public static CultureInfo Culture { get; } = ResolveCulture();

    /// <summary>Sorts display names the way an Estonian speaker expects them.</summary>
    public static StringComparer NameComparer { get; } = ResolveComparer();

    private static CultureInfo ResolveCulture()
    {
        try
        {
            // If this throws, Culture becomes invariant and NameComparer sorts without Estonian
            // rules.
            return CultureInfo.GetCultureInfo("et-EE");
        }
        catch (CultureNotFoundException)
        {
            Log.Warn("Culture et-EE not found, falling back to invariant sorting");
            return CultureInfo.InvariantCulture;
        }
    }

    private static StringComparer ResolveComparer()
    {
        try
        {
            // Case-insensitive, so "ärni" and "Ärni" compare equal, and Estonian order places
            // letters like "Ä" and "Õ" where speakers expect them.
            return StringComparer.Create(Culture, ignoreCase: true);
        }
        catch (Exception ex)
        {
            Log.Warn("Creating the culture-aware comparer failed: " + ex.Message);
            return StringComparer.OrdinalIgnoreCase;
        }
    }

    /// <summary>
    /// First letter of the name, uppercased, for the colour-coded avatars.
    /// Uses grapheme clusters so "Ått" gives "Å" and an emoji name does not get
    /// split mid-sequence.
    /// </summary>
    public static string FirstLetter(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "?";
        var trimmed = name.Trim();
        try
        {
            var info = new StringInfo(trimmed);
            if (info.LengthInTextElements == 0) return "?";
            // Uppercased with the resolved culture, so Estonian casing rules apply.
            return info.SubstringByTextElements(0, 1).ToUpper(Culture);
        }
        catch
        {
            // The fallback takes a single UTF-16 unit and ignores grapheme boundaries.
            return trimmed[..1].ToUpperInvariant();
        }
    }

    /// <summary>
    /// Short label for a channel. A single word gives its first two letters; several
    /// words give the first letter of each of up to three words. Grapheme-aware so an
    /// accented letter is never split in half.
    ///   "Kirjutamispaik" -> "KI"
    ///   "Tiimi Alpha"    -> "TA"
    /// </summary>
    public static string ChannelInitials(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "?";

        // Separators are treated alike, so "Tiimi-Alpha" and "Tiimi_Alpha" both give "TA".
        var words = name.Split(new[] { ' ', '-', '_', '.', '\t' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0) return "?";

        if (words.Length == 1)
        {
            var info = new StringInfo(words[0]);
            // A one-character name gives just that character, e.g. "A" gives "A".
            var take = Math.Min(2, info.LengthInTextElements);
            return info.SubstringByTextElements(0, take).ToUpper(Culture);
        }

        // Only the first three words count, so "Tiimi Alpha Beeta Gamma" gives "TAB".
        var letters = string.Concat(words.Take(3).Select(FirstLetter).Where(s => s != "?"));
        return letters.Length > 0 ? letters : "?";
    }
}
