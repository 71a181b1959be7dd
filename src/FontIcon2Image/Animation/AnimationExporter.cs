using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FontIcon2Image.Animation.Encoders;
using FontIcon2Image.Licensing;
using FontIcon2Image.Rendering;
using FontIcon2Image.Services;

namespace FontIcon2Image.Animation;

/// <summary>
/// Renders a scene's frames and writes them as GIF, APNG, WebP and numbered PNG files.
/// </summary>
public static class AnimationExporter
{
    /// <summary>Writes the scene in each chosen format under <paramref name="name"/> into <paramref name="folder"/>,
    /// reporting progress from 0 to 1, and returns the paths written.</summary>
    public static async Task<IReadOnlyList<string>> ExportAsync(Scene scene, string name, AnimationFormats formats,
        bool webPLossy, bool gifDither, string folder, IProgress<double> progress, CancellationToken cancellationToken)
    {
        int width = scene.Width, height = scene.Height, frameRate = scene.FrameRate;
        var count = Math.Max(1, (int)Math.Round(scene.Duration * frameRate));
        var pngFrames = formats.HasFlag(AnimationFormats.PngFrames);
        var frames = new List<byte[]>(count);
        var pngs = new List<byte[]>();
        for (var index = 0; index < count; ++index)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Converted again because the watermark may hand back premultiplied pixels.
            var bitmap = new FormatConvertedBitmap(Watermark.Apply(SceneRenderer.RenderFrame(scene, (double)index / count)),
                PixelFormats.Bgra32, null, 0);
            var bgra = new byte[width * 4 * height];
            bitmap.CopyPixels(bgra, width * 4, 0);
            frames.Add(bgra);
            if (pngFrames)
            {
                pngs.Add(IconRenderer.EncodePng(bitmap));
            }
            progress.Report(0.5 * (index + 1) / count);

            // Rendering is synchronous, so without this the window takes no input until every frame is drawn.
            await Dispatcher.Yield(DispatcherPriority.Background);
        }

        var safeName = IconExporter.SafeName(name);
        var files = new List<(string Name, Func<byte[]> Encode)>();
        if (formats.HasFlag(AnimationFormats.Gif))
        {
            files.Add((safeName + ".gif", () => GifEncoder.Encode(frames, width, height, frameRate, gifDither)));
        }
        if (formats.HasFlag(AnimationFormats.Apng))
        {
            files.Add((safeName + ".png", () => ApngEncoder.Encode(frames, width, height, frameRate)));
        }
        if (formats.HasFlag(AnimationFormats.WebP))
        {
            files.Add((safeName + ".webp", () =>
            {
                try
                {
                    return WebPEncoder.Encode(frames, width, height, frameRate, webPLossy ? 90 : null);
                }
                catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
                {
                    throw new InvalidOperationException(
                        "Couldn't write the WebP: libwebp.dll and libwebpmux.dll need to be beside Icon Alive.", e);
                }
            }));
        }
        for (var index = 0; index < pngs.Count; ++index)
        {
            var png = pngs[index];
            files.Add((Path.Combine(safeName, $"{safeName}-{index + 1:000}.png"), () => png));
        }

        Directory.CreateDirectory(pngFrames ? Path.Combine(folder, safeName) : folder);
        var written = new List<string>();
        foreach (var (fileName, encode) in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var path = Path.Combine(folder, fileName);
            // Only bytes from here on, so the encoding needn't hold up the window.
            await File.WriteAllBytesAsync(path, await Task.Run(encode, cancellationToken), cancellationToken);
            written.Add(path);
            progress.Report(0.5 + 0.5 * written.Count / files.Count);
        }
        return written;
    }
}
