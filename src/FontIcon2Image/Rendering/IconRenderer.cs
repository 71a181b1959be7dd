using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FontIcon2Image.Models;

namespace FontIcon2Image.Rendering;

/// <summary>
/// Composes the final image of an icon - background pad, border, and centred glyph - as a
/// WPF <see cref="Drawing"/>, then flattens it to a <see cref="BitmapSource"/> for export.
/// </summary>
/// <remarks>
/// The mapping of a glyph into the content box is a single uniform scale, so strokes are never
/// stretched. Every drawing is frozen when built, so it is cheap to reuse.
/// </remarks>
public static class IconRenderer
{
    /// <summary>
    /// The em size glyphs are laid out at before being scaled into the content box.
    /// </summary>
    private const double ReferenceEmSize = 1000;

    /// <summary>
    /// The vertical design centre per font, in the reference em. See
    /// <see cref="MeasureDesignCentre"/>.
    /// </summary>
    private static readonly ConcurrentDictionary<IconFont, double> DesignCentres = new();

    /// <summary>
    /// The composed icon as a drawing of <paramref name="size"/> by <paramref name="size"/> units.
    /// </summary>
    public static Drawing CreateDrawing(IconSource source, IconStyle style, double size)
    {
        var group = new DrawingGroup();

        // Bitmap layers are scaled with high quality, so a larger picture downscales smoothly.
        RenderOptions.SetBitmapScalingMode(group, BitmapScalingMode.HighQuality);

        var square = new Rect(0, 0, size, size);

        // A clear backdrop fixes the drawing's bounds to the full square, whatever is drawn on it.
        group.Children.Add(new GeometryDrawing(
            Brushes.Transparent, null, new RectangleGeometry(square)));

        // Border width and corner radius are percentages of the icon's size.
        var border = size * style.BorderWidth / 100;
        // At size 256 with BorderWidth 5 and CornerRadius 10, the border is 12.8 units and the
        // radius 25.6.
        var radius = size * style.CornerRadius / 100;

        var outer = square;

        // The pad. Drawn only when visible.
        if (style.Background.A > 0)
        {
            // The pad fills the whole square with the full radius. Only the border's outline is
            // inset.
            group.Children.Add(new GeometryDrawing(
                Freeze(new SolidColorBrush(style.Background)), null, new RectangleGeometry(outer, radius, radius)));
        }

        // A pen is built only when the border has both a width and a visible colour.
        if (border > 0 && style.BorderColor.A > 0)
        {
            // The stroke straddles its outline, so the outline is inset by half the stroke width
            // and its radius with it, keeping the border inside the square.
            var mid = outer;
            mid.Inflate(-border / 2, -border / 2);
            // Clamped at zero. A radius of 4 with a border of 10 would otherwise give -1.
            var midRadius = Math.Max(0, radius - border / 2);

            var pen = new Pen(Freeze(new SolidColorBrush(style.BorderColor)), border);

            group.Children.Add(new GeometryDrawing(
                null, Freeze(pen), new RectangleGeometry(mid, midRadius, midRadius)));
        }

        // The artwork sits inside the padding plus border.
        var content = square;
        var inset = border + size * style.Padding / 100;
        // When the inset reaches half the size, Inflate leaves an empty rect. The check below then
        // skips the artwork, and only the pad and border are drawn.
        content.Inflate(-inset, -inset);

        if (content.Width > 0 && content.Height > 0)
        {
            switch (source)
            {
                // A transparent foreground, or a glyph with no outline, draws nothing.
                case GlyphIcon glyph
                    when style.Foreground.A > 0
                        && CreateGlyphGeometry(glyph.Font, glyph.Glyph, style.Fit, content) is { } geometry:
                    group.Children.Add(new GeometryDrawing(
                        Freeze(new SolidColorBrush(style.Foreground)), null, geometry));
                    break;

                // A picture is scaled uniformly to fit the content box and centred in it.
                case PictureIcon picture:
                    var bitmap = style.Fit == GlyphFit.Trim ? picture.Trimmed : picture.Bitmap;
                    // A 100 by 50 bitmap in a 200-unit box scales by 2, drawing 200 by 100 units
                    // offset 50 down.
                    var scale = Math.Min(content.Width / bitmap.PixelWidth,
                                         content.Height / bitmap.PixelHeight);
                    var width = bitmap.PixelWidth * scale;
                    var height = bitmap.PixelHeight * scale;

                    group.Children.Add(new ImageDrawing(bitmap, new Rect(
                        content.X + (content.Width - width) / 2,
                        content.Y + (content.Height - height) / 2,
                        width, height)));
                    break;
            }
        }

        // Frozen so the finished drawing can be reused, and used off the thread that built it.
        group.Freeze();
        return group;
    }

    /// <summary>
    /// A glyph's geometry in the content box.
    /// </summary>
    /// <remarks>
    /// GlyphFit.Trim fits and centres the glyph's ink box. Otherwise the glyph is placed by its
    /// font metrics: a box one advance wide and one em high, centred vertically on the font's
    /// design centre and widened wherever the ink reaches past it, so glyphs of one font keep a
    /// common size and position.
    /// </remarks>
    private static Geometry? CreateGlyphGeometry(IconFont font, Glyph glyph, GlyphFit fit, Rect content)
    {
        var text = Layout(font, glyph);
        var geometry = text.BuildGeometry(new Point(0, 0));
        if (geometry.IsEmpty())
        {
            return null;
        }

        Rect ink;
        if (fit == GlyphFit.Trim)
        {
            ink = geometry.Bounds;
        }
        else
        {
            // A zero advance falls back to one em, so the metric box never has zero width.
            var width = text.WidthIncludingTrailingWhitespace > 0
                ? text.WidthIncludingTrailingWhitespace
                : ReferenceEmSize;

            // Measured once per font and cached. Under concurrent first use GetOrAdd may measure
            // more than once, but it keeps a single value.
            var centre = DesignCentres.GetOrAdd(font, MeasureDesignCentre);
            // With a design centre at 600, the box spans 100 to 1100 vertically in the reference
            // em.
            ink = new Rect(0, centre - ReferenceEmSize / 2, width, ReferenceEmSize);

            // Where the ink pokes past the metric box, the box grows symmetrically to hold it,
            // so nothing is clipped and the glyph stays centred.
            var bounds = geometry.Bounds;
            // Only the larger overshoot per axis is used, on both sides, so the box keeps its
            // centre. Ink 30 units past the left and 10 past the right widens each side by 30.
            var overWidth = Math.Max(0, Math.Max(ink.Left - bounds.Left, bounds.Right - ink.Right));

            var overHeight = Math.Max(0, Math.Max(ink.Top - bounds.Top, bounds.Bottom - ink.Bottom));
            ink.Inflate(overWidth, overHeight);
        }

        // Guards the division below. Trimmed ink that is a single straight line has zero width or
        // height.
        if (ink.Width <= 0 || ink.Height <= 0)
        {
            return null;
        }

        // A single scale: anisotropic scaling would stretch the strokes.
        var scale = Math.Min(content.Width / ink.Width, content.Height / ink.Height);

        // Centre the scaled box in the content box.
        var dx = content.X + (content.Width - ink.Width * scale) / 2 - ink.X * scale;
        // Subtracting ink.X and ink.Y times the scale puts the box's corner, not the layout
        // origin, at the centred offset.
        var dy = content.Y + (content.Height - ink.Height * scale) / 2 - ink.Y * scale;

        // Scale first, then translate. dx and dy are in content units, so they must apply after
        // scaling.
        var transform = new TransformGroup();
        transform.Children.Add(new ScaleTransform(scale, scale));
        transform.Children.Add(new TranslateTransform(dx, dy));

        var result = geometry.Clone();
        result.Transform = transform;
        result.Freeze();
        return result;
    }

    /// <summary>
    /// The <see cref="FormattedText"/> for a glyph at the reference em size.
    /// </summary>
    private static FormattedText Layout(IconFont font, Glyph glyph) => new(
        glyph.Character,
        System.Globalization.CultureInfo.InvariantCulture,
        FlowDirection.LeftToRight,
        font.Typeface,
        ReferenceEmSize,
        Brushes.Black,
        pixelsPerDip: 1);

    /// <summary>
    /// The vertical centre of a font's glyphs, in the reference em: the median of the ink
    /// centres of a sample of its glyphs, or half the em when none has ink.
    /// </summary>
    private static double MeasureDesignCentre(IconFont font)
    {
        var glyphs = font.Glyphs;

        // Sample about 200 glyphs, evenly spread across the font.
        var step = Math.Max(1, glyphs.Count / 200);
        var centres = new List<double>();

        for (var index = 0; index < glyphs.Count; index += step)
        {
            var bounds = Layout(font, glyphs[index]).BuildGeometry(new Point(0, 0)).Bounds;
            if (!bounds.IsEmpty && bounds.Height > 0)
            {
                // Glyphs without ink are skipped so they do not pull the median.
                centres.Add(bounds.Top + bounds.Height / 2);
            }
        }

        if (centres.Count == 0)
        {
            return ReferenceEmSize / 2;
        }

        centres.Sort();
        // For an even count this takes the upper middle value. A median stops a few unusually high
        // or low glyphs from moving the centre.
        return centres[centres.Count / 2];
    }

    /// <summary>
    /// Rasterises an icon to a premultiplied-BGRA bitmap of <paramref name="pixelSize"/> squared.
    /// </summary>
    public static BitmapSource Render(IconSource source, IconStyle style, int pixelSize)
    {
        Drawing drawing = CreateDrawing(source, style, pixelSize);

        var visual = new DrawingVisual();

        // The context must be closed before the visual is rendered, or its content is not yet
        // committed.
        using (var context = visual.RenderOpen())
        {
            context.DrawDrawing(drawing);
        }

        // At 96 DPI one drawing unit is one pixel, so a drawing of pixelSize units fills the
        // bitmap exactly.
        var target = new RenderTargetBitmap(
            pixelSize, pixelSize, 96, 96, PixelFormats.Pbgra32);

        target.Render(visual);
        target.Freeze();

        return target;
    }

    /// <summary>
    /// Encodes a bitmap as PNG, alpha kept.
    /// </summary>
    public static byte[] EncodePng(BitmapSource bitmap)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));

        using (var stream = new MemoryStream())
        {
            encoder.Save(stream);
            return stream.ToArray();
        }
    }

    /// <summary>
    /// Encodes a bitmap as JPEG, compositing it onto opaque white first - JPEG has no alpha
    /// channel, so the icon's transparent surround would otherwise encode as black.
    /// </summary>
    public static byte[] EncodeJpeg(BitmapSource bitmap, int quality = 92)
    {
        var visual = new DrawingVisual();
        var area = new Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight);

        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle(Brushes.White, null, area);
            context.DrawImage(bitmap, area);
        }

        var flattened = new RenderTargetBitmap(
            bitmap.PixelWidth, bitmap.PixelHeight, 96, 96, PixelFormats.Pbgra32);

        flattened.Render(visual);

        // QualityLevel accepts 1 to 100. Other values throw.
        var encoder = new JpegBitmapEncoder { QualityLevel = quality };
        encoder.Frames.Add(BitmapFrame.Create(flattened));

        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Returns its argument so a brush or pen can be frozen inline where it is built.
    /// </summary>
    private static T Freeze<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
