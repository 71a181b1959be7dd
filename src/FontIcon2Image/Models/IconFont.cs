using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FontIcon2Image.Models;

/// <summary>One icon font that's embedded in the app (in Resources/Fonts), along with its list of glyph names.</summary>
public sealed class IconFont
{
    /// <summary>The pack:// URI that fonts embedded with "Build Action: Resource" are available via.</summary>
    private static readonly Uri PackBase = new("pack://application:,,,/");
    private FontFamily? _fontFamily;
    private IReadOnlyList<Glyph>? _glyphs;
    private Typeface? _typeface;

    /// <summary>The fonts that are embedded (in Resources/Fonts, one row per font), alphabetically by name.</summary>
    public static IReadOnlyList<IconFont> All { get; } = new IconFont[]
    {
        new("Material Symbols Rounded", "MaterialSymbolsRounded.ttf", "Material Symbols Rounded", "material-symbols"),
        new("Material Symbols Outlined", "MaterialSymbolsOutlined.ttf", "Material Symbols Outlined", "material-symbols"),
        new("Material Symbols Sharp", "MaterialSymbolsSharp.ttf", "Material Symbols Sharp", "material-symbols"),
        new("Material Design Icons", "materialdesignicons-webfont.ttf", "Material Design Icons", "material-design-icons"),
        new("Font Awesome 4", "fontawesome-webfont.ttf", "FontAwesome", "font-awesome-4"),
        new("Entypo", "entypo.ttf", "Entypo", "entypo"),
        new("Tabler Icons", "tabler-icons.ttf", "tabler-icons", "tabler"),
        new("Tabler Icons Filled", "tabler-icons-filled.ttf", "tabler-icons", "tabler-filled"),
        new("Phosphor", "Phosphor.ttf", "Phosphor", "phosphor"),
        new("Phosphor Thin", "Phosphor-Thin.ttf", "Phosphor-Thin", "phosphor"),
        new("Phosphor Light", "Phosphor-Light.ttf", "Phosphor-Light", "phosphor"),
        new("Phosphor Bold", "Phosphor-Bold.ttf", "Phosphor-Bold", "phosphor"),
        new("Phosphor Fill", "Phosphor-Fill.ttf", "Phosphor-Fill", "phosphor"),
        new("Fluent UI Regular", "FluentSystemIcons-Resizable.ttf", "FluentSystemIcons-Resizable", "fluent-regular"),
        new("Fluent UI Filled", "FluentSystemIcons-Resizable.ttf", "FluentSystemIcons-Resizable", "fluent-filled"),

    }.OrderBy(f => f.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();


    /// <summary>A "font" that's really all of the fonts' glyphs (for the font dropdown's "All fonts" entry).</summary>
    public static IconFont Everything { get; } = new IconFont("All fonts", "", "", "") { IsEverything = true };

    /// <summary>The font dropdown's "All fonts" entry followed by all of the fonts, for the font dropdown menu.</summary>
    public static IReadOnlyList<IconFont> Menu { get; } = [Everything, .. All];

    /// <summary>The font to default to the very first time someone uses the app.</summary>
    public static IconFont Default => All.First(f => f.DisplayName == "Material Symbols Rounded");

    /// <summary>This font's FontFamily, loaded from its embedded font file.</summary>
    public FontFamily? FontFamily => _fontFamily ??= new FontFamily(PackBase, $"./Fonts/{FontFile}#{FamilyName}");

    /// <summary>This font's regular typeface, for finding out which glyphs it actually includes.</summary>
    public Typeface? Typeface => _typeface ??= FontFamily!.GetTypefaces().FirstOrDefault() ?? new Typeface(FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    public IReadOnlyList<Glyph> Glyphs => _glyphs ??= LoadGlyphs();

    /// <summary>Create a font from its display name, resource file, family name and glyph list.</summary>
    public IconFont(string displayName, string fontFile, string familyName, string glyphList)
    {
        DisplayName = displayName;
        FontFile = fontFile;
        FamilyName = familyName;
        GlyphList = glyphList;
    }

    /// <summary>The name shown in the program's UI, including the variant where there are several.</summary>
    public string DisplayName { get; }

    /// <summary>This font's file name inside Resources/Fonts.</summary>
    public string FontFile { get; }

    /// <summary>The family name inside the font file, which can differ from the name shown to people.</summary>
    public string FamilyName { get; }

    /// <summary>The name (not including the file extension) of a glyph list embedded in Resources/Glyphs.</summary>
    public string GlyphList { get; }

    /// <summary>True if this font stands for all of the fonts' glyphs together.</summary>
    public bool IsEverything { get; private init; }
    private IReadOnlyList<Glyph> LoadGlyphs()
    {
        if (IsEverything)
            return All.SelectMany(f => f.Glyphs).OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ToList();

        // The glyphs this font actually includes
        if (!Typeface!.TryGetGlyphTypeface(out var glyphTypeface))
            throw new InvalidOperationException($"Couldn't load font '{FamilyName}' from Fonts/{FontFile}.");
        var resourceName = $"Glyphs.{GlyphList}.json";
        using var stream = typeof(IconFont).Assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Missing embedded glyph list '{resourceName}'.");
        return (System.Text.Json.JsonSerializer.Deserialize<List<GlyphEntry>>(stream, JsonOptions) ?? new())
            .Select(e => new Glyph(e.Name, int.Parse(e.Hex, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture)) { Font = this })
            .Where(g => glyphTypeface.CharacterToGlyphMap.ContainsKey(g.CodePoint))
            .OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public override string ToString() => DisplayName;

    /// <summary>Just what's stored in a glyph list file: a glyph's name and its hex code point.</summary>
    private sealed record GlyphEntry(string Name, string Hex);

    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
}

/// <summary>What to make out of a font: one of its glyphs, or some text set in it.</summary>
public abstract record IconSource { public abstract string Name { get; } }

/// <summary>One glyph from one of the embedded icon fonts.</summary>
public sealed record GlyphIcon(IconFont Font, Glyph Glyph) : IconSource { public override string Name => Glyph.Name; }

/// <summary>Some text, set in a chosen font, optionally bold, italic and outlined.</summary>
public sealed record TextIcon(string Text, TextFont Font, bool Bold = false, bool Italic = false,
    System.Windows.Media.Color OutlineColour = default, double OutlineWidth = 0)
    : IconSource
{
    public override string Name => Text.Split('\n')[0].Trim() is { Length: > 40 } oneLine ? oneLine[..40] + "…"
        : Text.Split('\n')[0].Trim() is { Length: > 0 } line ? line : "Text";
    public Typeface Typeface => new(Font.Family, Italic ? FontStyles.Italic : FontStyles.Normal, Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
}

/// <summary>A picture file the user has loaded.</summary>
public sealed record PictureIcon : IconSource
{
    private PictureIcon(string path, byte[] fileData, System.Windows.Media.Imaging.BitmapSource bitmap, System.Windows.Media.Imaging.BitmapSource trimmed)
    {
        FilePath = path;
        FileData = fileData;
        Bitmap = bitmap;
        Trimmed = trimmed;
    }

    public string FilePath { get; }
    public byte[] FileData { get; }
    public override string Name => System.IO.Path.GetFileNameWithoutExtension(FilePath);
    public string FileName => System.IO.Path.GetFileName(FilePath);
    public System.Windows.Media.Imaging.BitmapSource Bitmap { get; }
    public System.Windows.Media.Imaging.BitmapSource Trimmed { get; }

    /// <summary>Load one of the user's picture files, or throw InvalidDataException if it isn't an image that can be read.</summary>
    public static PictureIcon Load(string path) => FromData(path, File.ReadAllBytes(path));

    /// <summary>Read the image out of a file's bytes.</summary>
    public static PictureIcon FromData(string path, byte[] data)
    {
        BitmapSource original;
        try
        {
            using var stream = new MemoryStream(data, writable: false);
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            // An .ico file can show the same design at several sizes; take the biggest one
            original = decoder.Frames.MaxBy(f => (long)f.PixelWidth * f.PixelHeight) ?? throw new InvalidDataException("The file has no images in it.");
        }
        catch (Exception e) when (e is NotSupportedException or FileFormatException or ArgumentException or OverflowException)
        {
            throw new InvalidDataException("It isn't an image Windows can read.", e);
        }
        // Convert to one pixel format, so the rest of the code only has to handle that one
        var bitmap = new FormatConvertedBitmap(original, PixelFormats.Bgra32, null, 0);
        bitmap.Freeze();
        return new PictureIcon(path, data, bitmap, Trim(bitmap));
    }

    /// <summary>The image without the fully transparent space around its shape.</summary>
    private static BitmapSource Trim(BitmapSource bitmap)
    {
        var width = bitmap.PixelWidth;
        var height = bitmap.PixelHeight;
        var stride = width * 4;
        var pixels = new byte[stride * height];
        bitmap.CopyPixels(pixels, stride, 0);
        var left = width; var top = height; var right = -1; var bottom = -1;
        for (var y = 0; y < height; y++)
        {
            var row = y * stride;
            for (var x = 0; x < width; x++)
                if (pixels[row + x * 4 + 3] != 0)
                {
                    if (x < left) left = x;
                    if (x > right) right = x;
                    if (y < top) top = y;
                    bottom = y;
                }
        }
        if (right < 0 || left == 0 && top == 0 && right == width - 1 && bottom == height - 1) return bitmap;
        var cropped = new CroppedBitmap(bitmap, new Int32Rect(left, top, right - left + 1, bottom - top + 1));
        cropped.Freeze();
        return cropped;
    }
}
