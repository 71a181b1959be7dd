using System.Windows.Media;

namespace FontIcon2Image.Rendering;

/// <summary>
/// How an icon is composed: the glyph's colour, the background pad behind it, and its border.
/// </summary>
public sealed record IconStyle
{
    /// <summary>
    /// The glyph's fill colour. When fully transparent no glyph is drawn, but pictures ignore it
    /// and still draw.
    /// </summary>
    public Color Foreground { get; init; } = Colors.Black;

    /// <summary>
    /// The pad drawn behind the icon. <c>Transparent</c> - the default - draws nothing and exports
    /// with a transparent background.
    /// </summary>
    public Color Background { get; init; } = Colors.Transparent;

    /// <summary>
    /// Drawn only when BorderWidth is above zero and this colour is not fully transparent. A border
    /// plus padding of 50 percent or more leaves no room for artwork.
    /// </summary>
    public Color BorderColor { get; init; } = Colors.Black;

    /// <summary>
    /// Border thickness as a percentage of the icon's pixel width; 0 draws none.
    /// </summary>
    public double BorderWidth { get; init; }

    /// <summary>
    /// Pad corner radius as a percentage of the icon's pixel width; 0 leaves the corners square.
    /// Applies to <see cref="Background"/> and <see cref="BorderColor"/> alike.
    /// </summary>
    public double CornerRadius { get; init; }

    /// <summary>
    /// Space between the border and the artwork, as a percentage of the icon's pixel width.
    /// </summary>
    public double Padding { get; init; }

    /// <summary>
    /// How a glyph is fitted inside the padding - on its font metrics or by its ink. See
    /// <see cref="GlyphFit"/>.
    /// </summary>
    public GlyphFit Fit { get; init; }
}
