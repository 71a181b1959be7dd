/*
 * Writes JSON into a temporary folder and reads it back through SceneFile.Read. The facts check
 * that hand-written recipes get defaults for the fields they leave out. They also check that a
 * higher version, cut-off JSON and a bare null each raise InvalidDataException. Each test gets its
 * own folder, which Dispose deletes.
 */
using FontIcon2Image.Animation;
using FontIcon2Image.Rendering;

namespace FontIcon2Image.Tests;

public sealed class SceneFileTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// The file is given the recipe extension so Read sees the same kind of path a saved recipe
    /// has.
    /// </summary>
    private SceneFile.Document Read(string json)
    {
        var path = Path.Combine(_folder, "recipe" + SceneFile.Extension);
        File.WriteAllText(path, json);
        return SceneFile.Read(path);
    }

    [Fact]
    public void RecipeWrittenByHandReadsBack()
    {
        // Keys are camelCase and enums are given by name, for example "GradientSweep" and "Trim".
        var document = Read("""
            {
              "version": 1, "width": 128, "height": 64, "duration": 3, "frameRate": 30, "exportName": "bell",
              "background": "#FF112233", "backgroundEffect": "GradientSweep", "backgroundCycles": 2,
              "layers": [
                { "font": "Phosphor", "glyph": "bell", "codePoint": 57344, "x": 0.25, "visible": false,
                  "style": { "padding": 10, "fit": "Trim" },
                  "effects": [ { "kind": "Ring", "amount": 0.5, "cycles": 3, "start": 0.2 } ] },
                { "text": "Hi\nthere", "textFont": "Lato", "bold": true }
              ]
            }
            """);

        Assert.Equal((128, 64, 3.0, 30, "bell"), (document.Width, document.Height, document.Duration, document.FrameRate, document.ExportName));
        Assert.Equal(("#FF112233", BackgroundEffect.GradientSweep, 2), (document.Background, document.BackgroundEffect, document.BackgroundCycles));
        // Left out of the file: the older recipes' meaning.
        Assert.Equal((0.0, "#FF0078D4"), (document.CornerRadius, document.Background2));

        var glyph = document.Layers[0];
        Assert.Equal(("Phosphor", "bell", 57344, false), (glyph.Font, glyph.Glyph, glyph.CodePoint, glyph.Visible));
        // Y and Size are missing from the layer, so they read as 0.5 and 0.6, while X keeps the
        // 0.25 that was written.
        Assert.Equal((0.25, 0.5, 0.6), (glyph.X, glyph.Y, glyph.Size));
        Assert.Equal((10.0, GlyphFit.Trim), (glyph.Style.Padding, glyph.Style.Fit));
        var effect = Assert.Single(glyph.Effects);
        // End was left out and reads as null, while Start keeps 0.2.
        Assert.Equal((EffectKind.Ring, 0.5, 3, 0.2, null), (effect.Kind, effect.Amount, effect.Cycles, effect.Start, effect.End));

        var text = document.Layers[1];
        // The text layer never sets TextFontIncluded yet it reads true. Visible stays null when
        // unwritten, whereas the first layer's false came through.
        Assert.Equal(("Hi\nthere", "Lato", true, true, null), (text.Text, text.TextFont, text.TextFontIncluded, text.Bold, text.Visible));
    }

    [Fact]
    public void NewerVersionIsRefused()
    {
        // A version above 1 is refused, and the message names a newer version.
        var refused = Assert.Throws<InvalidDataException>(() => Read("""{ "version": 2 }"""));
        Assert.Contains("newer version", refused.Message);
    }

    [Theory]
    [InlineData("""{ "width": 128, "layers": [ """)]
    [InlineData("null")]
    public void DamagedFileIsRefused(string json)
    {
        Assert.Throws<InvalidDataException>(() => Read(json));
    }
}
