using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FontIcon2Image.Rendering;

/// <summary>
/// Windows icon files, built by hand.
/// </summary>
/// <remarks>
/// Members under 256 pixels are written as 32-bit DIBs with their alpha and a 1-bit mask
/// that marks the fully transparent pixels; a 256 member is written as a PNG.
/// </remarks>
public static class IcoEncoder
{
    /// <summary>The largest member an .ico can hold; the directory writes it as 0.</summary>
    public const int MaxSize = 256;

    /// <summary>
    /// Members in any order, written narrowest first.
    /// </summary>
    public static byte[] Encode(IReadOnlyList<BitmapSource> images)
    {
        // Refused up front: with no members there is nothing for the directory to point at.
        if (images.Count == 0)
        {
            throw new ArgumentException("An .ico needs at least one image.", nameof(images));
        }

        // Select is lazy, so the checks and the encoding all run inside ToList, before any byte of
        // the header is written.
        var members = images.OrderBy(i => i.PixelWidth).Select(image =>
        {
            if (image.PixelWidth != image.PixelHeight || image.PixelWidth is < 1 or > MaxSize)
            {
                throw new ArgumentException($"Icon images must be square and 1-{MaxSize} pixels.", nameof(images));
            }

            // Only exactly 256 reaches the PNG branch, because anything wider was rejected just
            // above.
            byte[] data = image.PixelWidth >= MaxSize ? IconRenderer.EncodePng(image) : EncodeDib(image);
            return (size: image.PixelWidth, data);
        }).ToList();

        using var stream = new MemoryStream();
        // BinaryWriter writes little-endian, which is the byte order ICONDIR and its entries use.
        using (var writer = new BinaryWriter(stream))
        {
            // ICONDIR: reserved, type, count.
            writer.Write((ushort)0);
            writer.Write((ushort)1);
            writer.Write((ushort)members.Count);

            // The directory, then the members: each one's offset is known as it's written.
            int offset = 6 + 16 * members.Count;
            // With three members the first image starts at 6 + 16 × 3 = 54. Each later one starts
            // after the previous member's length is added.
            foreach (var (size, data) in members)
            {
                // Width and height, where 0 means 256 (hence MaxSize above).
                writer.Write((byte)(size % MaxSize));
                writer.Write((byte)(size % MaxSize));

                // Colours in the palette and the reserved byte: none, both.
                writer.Write((byte)0);
                writer.Write((byte)0);

                // Planes and bits per pixel.
                writer.Write((ushort)1);
                writer.Write((ushort)32);
                writer.Write(data.Length);
                writer.Write(offset);
                offset += data.Length;
            }

            foreach (var (_, data) in members)
            {
                writer.Write(data);
            }
            writer.Flush();
            return stream.ToArray();
        }
    }

    /// <summary>
    /// One member as DIB data: a BITMAPINFOHEADER, the rows bottom-up however the image was
    /// laid out, then the 1-bit mask the format wants. Square only, by the caller's rule.
    /// </summary>
    private static byte[] EncodeDib(BitmapSource image)
    {
        int size = image.PixelWidth;
        int stride = size * 4;
        // Converting to Bgra32 fixes each pixel as blue, green, red, alpha whatever the source
        // format was, and the mask loop below relies on that.
        var converted = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
        var pixels = new byte[stride * size];
        converted.CopyPixels(pixels, stride, 0);

        // The mask: a bit set for each fully transparent pixel, each row padded to 32 bits.
        int maskStride = (size + 31) / 32 * 4;
        // A 16-pixel mask row is (16 + 31) / 32 × 4 = 4 bytes. A 48-pixel row is 8 bytes, of which
        // 6 carry bits.
        var mask = new byte[maskStride * size];

        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms);
        // The size of BITMAPINFOHEADER itself.
        writer.Write(40);
        writer.Write(size);

        // A doubled height is not optional: it is how every consumer finds the mask, and the
        // byte count of the two together is what the header must declare.
        writer.Write(size * 2);
        writer.Write((ushort)1);
        writer.Write((ushort)32);
        writer.Write(0); // BI_RGB
        // Pixel bytes plus mask bytes: at 32 pixels, 4096 + 128 = 4224.
        writer.Write(pixels.Length + mask.Length);
        writer.Write(0);
        writer.Write(0);
        writer.Write(0);
        writer.Write(0);

        for (int y = size - 1; y >= 0; y--)
        {
            writer.Write(pixels, y * stride, stride);

            // Stored bottom-up, like the rows above.
            int maskRow = (size - 1 - y) * maskStride;
            for (int x = 0; x < size; x++)
            {
                // Byte 3 of each BGRA pixel is alpha. Only alpha 0 sets a bit, so partly
                // transparent pixels stay visible through the mask.
                if (pixels[y * stride + x * 4 + 3] == 0)
                {
                    // The leftmost pixel goes in the high bit: x = 9 lands in byte 1 as 0x40.
                    mask[maskRow + x / 8] |= (byte)(0x80 >> (x % 8));
                }
            }
        }

        writer.Write(mask);
        writer.Flush();
        return ms.ToArray();
    }
}
