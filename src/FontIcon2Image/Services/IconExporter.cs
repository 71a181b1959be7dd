using System.IO;
using System.Windows.Threading;
using FontIcon2Image.Licensing;
using FontIcon2Image.Models;
using FontIcon2Image.Rendering;

namespace FontIcon2Image.Services;

/// <summary>
/// Returns a count of files, not of sources. Two sizes as PNG and JPG plus an .ico make five files
/// per source.
/// </summary>
public static class IconExporter
{
    public static async Task<int> ExportAsync(
        IReadOnlyList<IconSource> sources, IconStyle style, IReadOnlyList<int> sizes,
        bool png, bool jpg, bool ico, string folder, IProgress<int> progress, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(folder);
        int written = 0;
        // Worked out once for the run. If no size is at or under 256, no .ico is written at all.
        var icoSizes = IcoSizes(sizes);

        // Names that come out as one file name for more than one source; a glyph among them is told apart by its font.
        var duplicated = sources.GroupBy(s => SafeName(s.Name)).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet();
        string FileName(IconSource source) => source is GlyphIcon { Font: var font } glyph && duplicated.Contains(SafeName(glyph.Name))
            ? $"{glyph.Name} ({font.DisplayName})"
            : source.Name;

        async Task Write(string fileName, byte[] data)
        {
            // ConfigureAwait(true) keeps the rest on the UI thread, where the progress report and
            // Dispatcher.Yield run.
            await File.WriteAllBytesAsync(Path.Combine(folder, fileName), data, cancellationToken).ConfigureAwait(true);
            progress.Report(++written);

            // The renders are synchronous and these awaits return at once, so without this the
            // window takes no input until the whole run is written.
            await Dispatcher.Yield(DispatcherPriority.Background);
        }

        foreach (var source in sources)
        {
            if (png || jpg)
            {
                foreach (var size in sizes)
                {
                    // Checked before each render, so a stop takes effect between sizes.
                    cancellationToken.ThrowIfCancellationRequested();
                    var bitmap = Watermark.Apply(IconRenderer.Render(source, style, size));
                    if (png)
                    {
                        await Write(SizedFileName(FileName(source), size, "png"), IconRenderer.EncodePng(bitmap));
                    }
                    if (jpg)
                    {
                        await Write(SizedFileName(FileName(source), size, "jpg"), IconRenderer.EncodeJpeg(bitmap, quality: 92));
                    }
                }
            }
            if (ico && icoSizes.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Write(IcoFileName(FileName(source)), IcoEncoder.Encode(
                    icoSizes.Select(s => Watermark.Apply(IconRenderer.Render(source, style, s))).ToList()));
            }
        }
        return written;
    }

    /// <summary>The sizes an .ico can hold out of the PNG ones: up to <see cref="IcoEncoder.MaxSize"/>,
    /// each once.</summary>
    public static IReadOnlyList<int> IcoSizes(IEnumerable<int> sizes) =>
        sizes.Where(s => s <= IcoEncoder.MaxSize).Distinct().ToList();

    /// <summary>
    /// For example, "My Icon" at 32 gives my-icon-32.png.
    /// </summary>
    public static string SizedFileName(string name, int size, string extension) =>
        $"{SafeName(name)}-{size}.{extension}";

    public static string IcoFileName(string name) => SafeName(name) + ".ico";

    /// <summary>
    /// " My Icon " becomes "my-icon". Invalid file-name characters also become hyphens, and a name
    /// of only spaces becomes "icon".
    /// </summary>
    internal static string SafeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new System.Text.StringBuilder(name.Length);
        foreach (var c in name.Trim().ToLowerInvariant())
        {
            sb.Append(char.IsWhiteSpace(c) || Array.IndexOf(invalid, c) >= 0 ? '-' : c);
        }
        return sb.Length > 0 ? sb.ToString() : "icon";
    }
}
