using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Media;
using FontIcon2Image.Models;
using FontIcon2Image.Rendering;

namespace FontIcon2Image.Animation;

/// <summary>
/// What an animation is saved as: a small JSON file (.iconanim). It stores what
/// each layer is showing and how it's changing, not rendered frames, so a recipe
/// can be one click away in an app's source tree where a full video never could
/// be. The format is plain and documented here so anything can write one.
/// </summary>
public static class SceneFile
{
    public const string Extension = ".iconanim";
    public const string Filter = "Animations (*.iconanim)|*.iconanim";

    private const int CurrentVersion = 1;

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,   // "isDark" reads better than "IsDark" in a file people look at
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },      // enum values as words
    };

    public static void Save(Scene scene, string exportName, string path)
    {
        string json = JsonSerializer.Serialize(ToDocument(scene, exportName), Options);

        // A temporary file and a move, so a crash while saving can never leave behind a half-written recipe.
        string partialPath = path + ".tmp";
        File.WriteAllText(partialPath, json);
        File.Move(partialPath, path, overwrite: true);
    }

    public static Document ToDocument(Scene scene, string exportName) => new()
    {
        ExportName = exportName,
        Width = scene.Width,
        Height = scene.Height,
        Duration = scene.Duration,
        FrameRate = scene.FrameRate,
        Background = scene.Background.ToString(),
        CornerRadius = scene.CornerRadius,
        BackgroundEffect = scene.BackgroundEffect,
        Background2 = scene.Background2.ToString(),
        BackgroundCycles = scene.BackgroundCycles,
        Layers = scene.Layers.Select(ToData).ToList(),
    };

    private static LayerData ToData(SceneLayer layer) => new()
    {
        // Which icon it shows. A glyph is stored by both its code and its name:
        // it is looked up by code first, with the name as the fallback.
        Font = layer.Source is GlyphIcon { Font: var font } ? font.DisplayName : null,
        Glyph = layer.Source is GlyphIcon iconForGlyph ? iconForGlyph.Glyph.Name : null,
        CodePoint = layer.Source is GlyphIcon iconForCode ? iconForCode.Glyph.CodePoint : null,

        // A picture is kept inside the file, as base64. The alternative, a path, would break
        // the moment the file was moved or the folder was shared.
        ImageName = layer.Source is PictureIcon picture ? picture.FileName : null,
        ImageData = layer.Source is PictureIcon byteImage ? Convert.ToBase64String(byteImage.FileData) : null,

        // The wording itself, and enough about the font to find it again: its name, and
        // whether it is one that came with the app.
        Text = layer.Source is TextIcon text ? text.Text : null,
        TextFont = layer.Source is TextIcon textIcon ? textIcon.Font.Name : null,
        TextFontIncluded = layer.Source is not TextIcon included || included.Font.Bundled,
        Bold = layer.Source is TextIcon bold && bold.Bold,
        Italic = layer.Source is TextIcon italic && italic.Italic,
        OutlineColour = layer.Source is TextIcon outlined ? outlined.OutlineColour.ToString() : null,
        OutlineWidth = layer.Source is TextIcon outlinedText ? outlinedText.OutlineWidth : 0,

        Visible = layer.Visible ? null : false,   // most layers are visible, so just the exceptions take a line
        X = layer.X,
        Y = layer.Y,
        Size = layer.Size,
        Rotation = layer.Rotation,
        Opacity = layer.Opacity,
        Colour = layer.Colour.ToString(),

        // How the icon is dressed.
        Style = new StyleData
        {
            Foreground = layer.Style.Foreground.ToString(),
            Background = layer.Style.Background.ToString(),
            BorderColor = layer.Style.BorderColor.ToString(),
            BorderWidth = layer.Style.BorderWidth,
            CornerRadius = layer.Style.CornerRadius,
            Padding = layer.Style.Padding,
            Fit = layer.Style.Fit,
        },

        Effects = layer.Effects.Select(effect => new EffectData
        {
            Kind = effect.Kind,
            Cycles = effect.Cycles,
            Amount = effect.Amount,
            Delay = effect.Delay,
            Reverse = effect.Reverse,
            Colour2 = effect.Colour2.ToString(),
            Angle = effect.Angle,
            Start = effect.Start,
            End = effect.End,
        }).ToList(),
    };

    /// <summary>Reads a file back, raising an error only when the file really is unreadable.</summary>
    public static Document Read(string path)
    {
        try
        {
            Document? document = JsonSerializer.Deserialize<Document>(File.ReadAllText(path), Options);
            if (document is null)
            {
                throw new InvalidDataException("The file is empty.");
            }

            if (document.Version > CurrentVersion)
            {
                throw new InvalidDataException("It was saved by a newer version of Icon Alive.");
            }

            return document;
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("It isn't an animation file, or it's damaged.", exception);
        }
    }

    /// <summary>
    /// Puts a document's contents into the scene, returning what it couldn't carry over.
    /// A recipe is worth more than a strict read of it: a glyph that's gone or a font that
    /// isn't installed comes back as a note to show, and the rest of the scene still arrives.
    /// </summary>
    public static IReadOnlyList<string> Apply(Document document, Scene scene)
    {
        scene.Width = Math.Clamp(document.Width, 16, 1024);
        scene.Height = Math.Clamp(document.Height, 16, 1024);
        scene.Duration = Math.Clamp(document.Duration, 0.5, 10);
        scene.FrameRate = Scene.FrameRates.Contains(document.FrameRate) ? document.FrameRate : 25;
        scene.Background = ParseColor(document.Background, Colors.Transparent);
        scene.CornerRadius = Math.Clamp(document.CornerRadius, 0, 50);
        scene.BackgroundEffect = Enum.IsDefined(document.BackgroundEffect) ? document.BackgroundEffect : BackgroundEffect.None;
        scene.Background2 = ParseColor(document.Background2, Color.FromRgb(0, 120, 212));
        scene.BackgroundCycles = Math.Clamp(document.BackgroundCycles, 1, 6);

        var notes = new List<string>();
        var layers = new List<SceneLayer>();
        foreach (LayerData data in document.Layers)
        {
            IconSource? source = FindSource(data, out string problem);
            if (problem.Length > 0)
            {
                notes.Add(problem);
            }
            if (source is null)
            {
                continue;
            }

            StyleData styleData = data.Style;
            var style = new IconStyle
            {
                Foreground = ParseColor(styleData.Foreground, Colors.Black),
                Background = ParseColor(styleData.Background, Colors.Transparent),
                BorderColor = ParseColor(styleData.BorderColor, Colors.Black),
                BorderWidth = Math.Clamp(styleData.BorderWidth, 0, 20),
                CornerRadius = Math.Clamp(styleData.CornerRadius, 0, 50),
                Padding = Math.Clamp(styleData.Padding, 0, 40),
                Fit = Enum.IsDefined(styleData.Fit) ? styleData.Fit : GlyphFit.FontSpacing,
            };
            var layer = new SceneLayer(source, style)
            {
                Visible = data.Visible ?? true,
                X = data.X,
                Y = data.Y,
                Size = Math.Clamp(data.Size, 0.02, 1.5),
                Rotation = Math.Clamp(data.Rotation, -180, 180),
                Opacity = Math.Clamp(data.Opacity, 0, 1),
                Colour = ParseColor(data.Colour, style.Foreground),
            };
            foreach (EffectData effectData in data.Effects)
            {
                if (!Enum.IsDefined(effectData.Kind))
                {
                    continue;
                }

                LayerEffect effect = new(effectData.Kind)
                {
                    Cycles = Math.Clamp(effectData.Cycles, 1, 6),
                    Amount = Math.Clamp(effectData.Amount, 0, 1),
                    Delay = Math.Clamp(effectData.Delay, 0, 0.99),
                    Reverse = effectData.Reverse,
                    Colour2 = ParseColor(effectData.Colour2, Colors.DarkOrange),
                    Angle = Math.Clamp(effectData.Angle, -180, 180),
                };

                // Older recipes carry no range; the effect then keeps its own.
                if (effectData.Start is { } start)
                {
                    effect.Start = Math.Clamp(start, 0, 1);
                }
                if (effectData.End is { } end)
                {
                    effect.End = Math.Clamp(end, 0, 1);
                }

                layer.Effects.Add(effect);
            }

            layers.Add(layer);
        }

        // The scene is cleared and refilled rather than replaced, so the window keeps
        // the same list and the preview doesn't have to be wired up afterwards.
        while (scene.Layers.Count > 0)
        {
            scene.Layers.RemoveAt(scene.Layers.Count - 1);
        }
        foreach (SceneLayer layer in layers)
        {
            scene.Layers.Add(layer);
        }

        return notes;
    }

    /// <summary>The icon a layer showed, or why it couldn't be brought back.</summary>
    private static IconSource? FindSource(LayerData data, out string problem)
    {
        problem = string.Empty;

        // A piece of text takes precedence even if it also names a glyph.
        if (data.Text is { } text)
        {
            // The font found may not be the one that was shown, for instance when it isn't installed here.
            TextFont textFont = TextFont.Find(data.TextFont, data.TextFontIncluded);
            if (textFont.Name != data.TextFont)
            {
                problem = $"\"{text}\" uses the font {data.TextFont}, which isn't installed here, so it shows in {textFont.Name}";
            }
            return new TextIcon(
                text,
                textFont,
                data.Bold,
                data.Italic,
                ParseColor(data.OutlineColour, Colors.Transparent),
                Math.Clamp(data.OutlineWidth, 0, 10));
        }

        // A picture wins over a glyph for the same reason as text above: having
        // one of these fields at all is what makes it a picture.
        if (data.ImageData is { } encoded)
        {
            string name = string.IsNullOrWhiteSpace(data.ImageName) ? "image.png" : data.ImageName;
            try
            {
                return PictureIcon.FromData(name, Convert.FromBase64String(encoded));
            }
            catch (Exception exception) when (exception is FormatException or InvalidDataException)
            {
                problem = $"the image {name} couldn't be read";
                return null;
            }
        }

        IconFont? font = IconFont.All.FirstOrDefault(font => font.DisplayName == data.Font);
        if (font is null)
        {
            problem = $"{data.Glyph ?? "an icon"} uses a font this version doesn't have ({data.Font})";
            return null;
        }

        // Found by code first, by name as the fallback.
        Glyph? glyph = font.Glyphs.FirstOrDefault(glyph => glyph.CodePoint == data.CodePoint)
            ?? font.Glyphs.FirstOrDefault(glyph => glyph.Name == data.Glyph);
        if (glyph is null)
        {
            problem = $"{data.Glyph ?? "an icon"} isn't in {font.DisplayName} any more";
            return null;
        }

        return new GlyphIcon(font, glyph);
    }

    /// <summary>A colour from the file, or the fallback when the file can't be read.</summary>
    private static Color ParseColor(string? text, Color fallback)
    {
        try
        {
            return string.IsNullOrWhiteSpace(text) ? fallback : (Color)ColorConverter.ConvertFromString(text)!;
        }
        catch (FormatException)
        {
            return fallback;
        }
    }

    public sealed class Document
    {
        public int Version { get; set; } = CurrentVersion;
        public int Width { get; set; } = 256;
        public int Height { get; set; } = 256;
        public double Duration { get; set; } = 2;
        public int FrameRate { get; set; } = 25;
        // A clear background leaves the animation on whatever it's shown on; a colour fills the whole output.
        public string Background { get; set; } = "#00FFFFFF";
        // The name typed at export time, kept so a recipe can be exported again without asking.
        public string? ExportName { get; set; }
        // A recipe written before the rounded background meant sharp corners.
        public double CornerRadius { get; set; }
        // Older recipes have no such field and read as no effect, which is how they always looked.
        public BackgroundEffect BackgroundEffect { get; set; }
        // Defaulted to blue like the app's start colour, so a gradient file written
        // by hand that only names its effect still has something to shade towards.
        public string Background2 { get; set; } = "#FF0078D4";
        public int BackgroundCycles { get; set; } = 1;
        public List<LayerData> Layers { get; set; } = new();
    }

    public sealed class LayerData
    {
        public string? Font { get; set; }
        public string? Glyph { get; set; }
        public int? CodePoint { get; set; }

        // A bundled picture's name and bytes; an older recipe never has either.
        public string? ImageName { get; set; }
        public string? ImageData { get; set; }

        // A piece of text, and the font to draw it with: an installed one by name, or the
        // flag that says the app brings its own. Absent on every other kind.
        public string? Text { get; set; }
        public string? TextFont { get; set; }
        public bool TextFontIncluded { get; set; } = true;
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public string? OutlineColour { get; set; }
        public double OutlineWidth { get; set; }

        public StyleData Style { get; set; } = new();
        public bool? Visible { get; set; }
        public double X { get; set; } = 0.5;
        public double Y { get; set; } = 0.5;
        public double Size { get; set; } = 0.6;
        public double Rotation { get; set; }
        public double Opacity { get; set; } = 1;
        public string Colour { get; set; } = "#FF000000";
        public List<EffectData> Effects { get; set; } = new();
    }

    public sealed class StyleData
    {
        public string Foreground { get; set; } = "#FF000000";
        public string Background { get; set; } = "#00FFFFFF";
        public string BorderColor { get; set; } = "#FF000000";
        public double BorderWidth { get; set; }
        public double CornerRadius { get; set; }
        public double Padding { get; set; }
        public GlyphFit Fit { get; set; }
    }

    public sealed class EffectData
    {
        public EffectKind Kind { get; set; }
        public int Cycles { get; set; } = 1;
        public double Amount { get; set; }
        // Older recipes have no delay and read as none, which is how they always came out.
        public double Delay { get; set; }
        public bool Reverse { get; set; }
        public string Colour2 { get; set; } = "#FFFF8C00";
        public double Angle { get; set; }
        // The range an effect covers, as a fraction of its own length. Absent in any recipe
        // written before this existed.
        public double? Start { get; set; }
        public double? End { get; set; }
    }
}
