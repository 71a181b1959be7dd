namespace FontIcon2Image.Animation;

/// <summary>
/// What an animated background does.
/// </summary>
public enum BackgroundEffect
{
    /// <summary>
    /// HueCycle, TwoColourFade and GradientSweep also exist as glyph effects in EffectKind.
    /// </summary>
    None,
    HueCycle,
    TwoColourFade,
    GradientSweep
}
