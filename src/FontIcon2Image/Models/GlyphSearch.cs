using System;
using System.Collections.Generic;
using System.Linq;

namespace FontIcon2Image.Models;

/// <summary>
/// Filters a glyph collection by the palette's search box.
/// </summary>
/// <remarks>
/// Kept apart from the UI so the behaviour is testable without a UI thread or any font
/// loading. Glyph names contain spaces ("number 2 in a circle"), so the box is split into
/// space-separated terms, each of which must match, rather than looked up as one phrase.
/// </remarks>
public static class GlyphSearch
{
    /// <summary>
    /// The glyphs matching <paramref name="text"/> - all of them when it holds no terms.
    /// </summary>
    public static IReadOnlyList<Glyph> Filter(IReadOnlyList<Glyph> all, string text)
    {
        // Repeated or surrounding spaces give no empty terms, so an all-blank box returns every
        // glyph unfiltered.
        string[] terms = text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return terms.Length == 0
            ? all
            : [.. all.Where(g => terms.All(t => Matches(g, t)))];
    }

    private static bool Matches(Glyph glyph, string term)
    {
        if (glyph.Name.Contains(term, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A code point in hex, with or without a "U+" or "0x" prefix.
        string hex = term.StartsWith("u+", StringComparison.OrdinalIgnoreCase)
            || term.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? term[2..]
                : term;

        // A term needs at least four hex digits to match a code point, mirroring the x4 padding of
        // Hex: "2296" or "0x2296" finds U+2296. Shorter terms, or a bare "U+", match by name only.
        return hex.Length >= 4 && glyph.Hex.Equals(hex, StringComparison.OrdinalIgnoreCase);
    }
}
