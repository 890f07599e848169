/*
 * Checks the Lang helpers that turn names into short badge text and sort them: channel initials, a
 * first letter, and a name comparer that follows Estonian alphabet order.
 */
using LightVoice.Services;

namespace LightVoice.Tests;

public class LangTests
{
    /// <summary>
    /// One word gives its first two letters, words split by spaces or hyphens give one letter each
    /// up to three, and the result is upper-cased; input with no letters at all, or null, gives
    /// "?".
    /// </summary>
    [Theory]
    [InlineData("Kirjutamispaik", "KI")]
    [InlineData("A", "A")]
    [InlineData("\u00e4rni", "\u00c4R")]
    [InlineData("Tiimi-Alpha", "TA")]
    [InlineData("Tiimi Alpha Beeta Gamma", "TAB")]
    [InlineData("-_.", "?")]
    [InlineData("  ", "?")]
    [InlineData(null, "?")]
    public void ChannelInitials(string? name, string expected) =>
        Assert.Equal(expected, Lang.ChannelInitials(name));

    [Theory]
    [InlineData("   ", "?")]
    [InlineData(" \u00f5ie", "\u00d5")]
    // A decomposed accent stays with its letter.
    [InlineData("e\u0301lo", "E\u0301")]
    public void FirstLetter(string name, string expected) =>
        Assert.Equal(expected, Lang.FirstLetter(name));

    [Fact]
    public void NamesSortInEstonianOrder()
    {
        // The expected order puts Š right after S and Z before T, and Õ, Ä, Ü after W but before
        // X, which plain ordinal sorting would not give.
        var names = new List<string> { "Xena", "\u00dclle", "Tiit", "\u00c4rni", "Zoja", "Wanda", "\u0160ura", "\u00d5ie", "Sass" };
        names.Sort(Lang.NameComparer);
        Assert.Equal(new[] { "Sass", "\u0160ura", "Zoja", "Tiit", "Wanda", "\u00d5ie", "\u00c4rni", "\u00dclle", "Xena" }, names);
        // The comparer ignores case, accented capitals included.
        Assert.Equal(0, Lang.NameComparer.Compare("\u00e4rni", "\u00c4RNI"));
    }
}
