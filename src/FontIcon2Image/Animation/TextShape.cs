using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using FontIcon2Image.Models;

namespace FontIcon2Image.Animation;

/// <summary>A text layer's words laid out once in their typeface, then scaled to whatever box the
/// layer is drawn in. Laying text out is slow next to drawing it, and a preview draws every frame.</summary>
public sealed class TextShape
{
    /// <summary>The em size text is laid out at, so a layer's size stands for its font size.</summary>
    private const double EmSize = 100;

    // Keyed by the icon itself: an edit makes a new TextIcon, and the old layout goes with the old one.
    private static readonly ConditionalWeakTable<TextIcon, TextShape> Cache = new();

    private readonly Geometry _geometry;

    private TextShape(TextIcon text)
    {
        var layout = new FormattedText(text.Text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            text.Typeface, EmSize, Brushes.Black, pixelsPerDip: 1);
        Box = new Rect(0, 0, layout.WidthIncludingTrailingWhitespace, layout.Height);
        _geometry = layout.BuildGeometry(new Point(0, 0));
        _geometry.Freeze();
    }

    /// <summary>The text's layout box, in units where 100 stands for the layer's size.</summary>
    public Rect Box { get; }

    public static TextShape Get(TextIcon text) => Cache.GetValue(text, icon => new TextShape(icon));

    /// <summary>The text's outline scaled from <see cref="Box"/> into a box of <paramref name="size"/>.</summary>
    public Geometry Fit(Size size)
    {
        var fitted = _geometry.Clone();
        fitted.Transform = new ScaleTransform(
            Box.Width > 0 ? size.Width / Box.Width : 1, Box.Height > 0 ? size.Height / Box.Height : 1);
        fitted.Freeze();
        return fitted;
    }
}
