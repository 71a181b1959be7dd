// SKELETON: replaced by the animation export work.
namespace FontIcon2Image.Animation;

public static class AnimationExporter
{
    /// <summary>Writes the scene in each chosen format under <paramref name="name"/> into <paramref name="folder"/>,
    /// reporting progress from 0 to 1, and returns the paths written.</summary>
    public static Task<IReadOnlyList<string>> ExportAsync(Scene scene, string name, AnimationFormats formats,
        bool webPLossy, bool gifDither, string folder, IProgress<double> progress, CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<string>>([]);
}
