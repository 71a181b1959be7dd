namespace FontIcon2Image.Models;

/// <summary>
/// A glyph of an icon font: its name and its code point.
/// </summary>
/// <param name="Name">The glyph's name.</param>
/// <param name="CodePoint">The glyph's Unicode code point.</param>
public sealed record Glyph(string Name, int CodePoint)
{
    /// <summary>
    /// The glyph's font.
    /// </summary>
    public IconFont? Font { get; init; }

    /// <summary>
    /// The glyph as text.
    /// </summary>
    public string Character { get; } = char.ConvertFromUtf32(CodePoint);

    /// <summary>The code point as lowercase hex, without a prefix - e.g. <c>2296</c> for U+2296.</summary>
    public string Hex => CodePoint.ToString("x4");

    /// <summary>The Unicode label, e.g. <c>U+2296</c>.</summary>
    public string UnicodeLabel => $"U+{CodePoint:X4}";
}
