namespace FontIcon2Image.Animation;

/// <summary>
/// The animation a character performs.
/// </summary>
public enum EffectKind
{
    // Movement
    Spin,
    Swing,
    Ring,
    Bounce,
    Bump,
    Wave,
    Float,
    Shake,
    Slide,
    Orbit,
    ScrollAcross,
    ScrollDown,
    /// <summary>Moves along a configured route.</summary>
    Move,
    /// <summary>
    /// This is the last movement member. Members run in EffectGroup order: movement, then size and
    /// fade, then colour from HueCycle on.
    /// </summary>
    Lob,
    // Size, fade, and transform
    Pulse,
    Heartbeat,
    Beat,
    LevelMeter,
    Pop,
    /// <summary>An opacity swell from faint to strong.</summary>
    Fade,
    Blink,
    Appear,
    /// <summary>Loses opacity over its cycle.</summary>
    FadeOut,
    DropIn,
    Wipe,
    /// <summary>In-place colour cycle.</summary>
    HueCycle,
    /// <summary>In-place cycle between two colours.</summary>
    TwoColourFade,
    /// <summary>Moving colour gradient mapped through the glyph's alpha.</summary>
    GradientSweep,
    /// <summary>A highlight sweeping across the glyph.</summary>
    Shine
}
