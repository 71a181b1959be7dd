/*
 * Checks that each IconFont's glyph list is embedded as JSON with valid code points written in
 * lowercase hex, and that each font file it names is packed into the WPF resources. Together the
 * two facts keep the font catalogue and the assembly's contents in step.
 */
using System.Collections;
using System.Globalization;
using System.Resources;
using System.Text;
using System.Text.Json;
using FontIcon2Image.Models;

namespace FontIcon2Image.Tests;

public class FontResourcesTests
{
    // IconFont builds a pack: URI as it loads; WPF registers that scheme so when it starts, which this host doesn't.
    static FontResourcesTests()
    {
        // Registration only happens when the scheme isn't known yet, because registering an
        // already known scheme throws.
        if (!UriParser.IsKnownScheme("pack"))
            UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
    }

    [Fact]
    public void EveryGlyphListIconFontNamesIsEmbeddedWithCodePoints()
    {
        // Several fonts may share one glyph list, so Distinct checks each list only once.
        foreach (var list in IconFont.All.Select(f => f.GlyphList).Distinct())
        {
            using var stream = typeof(IconFont).Assembly.GetManifestResourceStream($"Glyphs.{list}.json");
            Assert.True(stream != null, $"Glyphs.{list}.json isn't embedded.");
            var glyphs = JsonSerializer.Deserialize<List<Dictionary<string, string>>>(stream)!;
            Assert.NotEmpty(glyphs);
            foreach (var glyph in glyphs)
            {
                var codePoint = int.Parse(glyph["hex"], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
                Assert.True(Rune.IsValid(codePoint), $"{glyph["name"]} in {list}: {glyph["hex"]}");
                // Turning the value back into text requires lowercase hex with no prefix or
                // leading zeros, so "E8B8" or "0e8b8" would fail.
                Assert.Equal(codePoint.ToString("x", CultureInfo.InvariantCulture), glyph["hex"]);
            }
            if (list == IconFont.Default.GlyphList)
                Assert.Contains(glyphs, g => g["name"] == "settings" && g["hex"] == "e8b8");
        }
    }

    [Fact]
    public void EveryFontFileIconFontNamesIsInTheResources()
    {
        using var stream = typeof(IconFont).Assembly.GetManifestResourceStream("FontIcon2Image.g.resources")!;
        using var reader = new ResourceReader(stream);
        var keys = reader.Cast<DictionaryEntry>().Select(e => (string)e.Key).ToList();
        // WPF stores its resource keys in lower case, so the file name is lowered before the
        // lookup.
        Assert.All(IconFont.All, f => Assert.Contains($"fonts/{f.FontFile.ToLowerInvariant()}", keys));
    }
}
