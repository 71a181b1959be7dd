namespace FontIcon2Image.Animation;

/// <summary>
/// The animation formats that can be written.
/// </summary>
[Flags]
public enum AnimationFormats
{
    /// <summary>
    /// Flags, so values can combine and one run can write several formats.
    /// </summary>
    None = 0,
    Gif = 1 << 0,
    Apng = 1 << 1,
    WebP = 1 << 2,
    PngFrames = 1 << 3
}
