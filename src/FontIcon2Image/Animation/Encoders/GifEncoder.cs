using System.IO;
using System.Runtime.InteropServices;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Processing.Processors.Quantization;

namespace FontIcon2Image.Animation.Encoders;

/// <summary>
/// Writes BGRA frames as an animated GIF that loops forever.
/// </summary>
public static class GifEncoder
{
    public static byte[] Encode(IReadOnlyList<byte[]> bgraFrames, int width, int height, int frameRate, bool dither)
    {
        using var image = Image.LoadPixelData<Bgra32>(bgraFrames[0], width, height);
        for (var index = 1; index < bgraFrames.Count; ++index)
        {
            image.Frames.AddFrame(MemoryMarshal.Cast<byte, Bgra32>(bgraFrames[index].AsSpan()));
        }

        // GIF counts time in hundredths of a second.
        var delay = (int)Math.Round(100d / frameRate);
        foreach (var frame in image.Frames)
        {
            var metadata = frame.Metadata.GetGifMetadata();
            metadata.FrameDelay = delay;
            // Clear each frame away before the next, or see-through parts would keep showing the last one.
            metadata.DisposalMethod = GifDisposalMethod.RestoreToBackground;
        }
        image.Metadata.GetGifMetadata().RepeatCount = 0;   // forever

        // Octree, as Wu loses the colours when one palette is shared by every frame; the clear pixels
        // keep an entry of their own, which the GIF marks transparent.
        var quantizer = new OctreeQuantizer(new QuantizerOptions { Dither = dither ? KnownDitherings.FloydSteinberg : null });
        using var output = new MemoryStream();
        image.Save(output, new SixLabors.ImageSharp.Formats.Gif.GifEncoder { Quantizer = quantizer });
        return output.ToArray();
    }
}
