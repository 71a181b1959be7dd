namespace FontIcon2Image.Rendering;

/// <summary>
/// Trim can give pictures different sizes, while FontSpacing keeps them aligned.
/// </summary>
public enum GlyphFit
{
    /// <summary>Measure one shared box from every glyph, so every picture sits in the same spot.</summary>
    FontSpacing,

    /// <summary>Each picture is cut to its own ink and given the same small margin.</summary>
    Trim
}
