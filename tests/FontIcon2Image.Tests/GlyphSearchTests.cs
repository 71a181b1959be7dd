/*
 * Checks that GlyphSearch.Filter keeps a glyph only when every word of the query matches its name
 * or its code point written with a U+ or 0x prefix.
 */
using FontIcon2Image.Models;

namespace FontIcon2Image.Tests;

public class GlyphSearchTests
{
    private static readonly Glyph[] All =
        [new("number 2 in a circle", 0x2461), new("circle", 0xE836), new("arrow left", 0x2190)];

    [Theory]
    [InlineData("circle 2", "number 2 in a circle")]
    [InlineData("U+e836", "circle")]
    [InlineData("0x2190", "arrow left")]
    [InlineData("219", null)]
    public void Filter_MatchesEveryWordByNameOrCode(string text, string? found) =>
        Assert.Equal(found is null ? [] : [found], GlyphSearch.Filter(All, text).Select(g => g.Name));
}
