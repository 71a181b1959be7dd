namespace FontIcon2Image.Animation;

/// <summary>
/// Groups glyph motion effects by how they change the render bounds.
/// </summary>
public enum EffectGroup
{
    /// <summary>
    /// Position changes.
    /// </summary>
    Movement,
    /// <summary>
    /// Size and opacity changes.
    /// </summary>
    SizeAndFade,
    /// <summary>
    /// Colour changes that do not move or scale the glyph.
    /// </summary>
    Colour
}
