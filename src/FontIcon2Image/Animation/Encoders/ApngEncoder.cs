/*
 * Builds an animated PNG in memory: the signature, a header, an animation-control chunk, then a
 * frame-control chunk and the pixels for each frame, and an end chunk. Compress turns one BGRA
 * frame into zlib-packed RGBA scanlines, and WriteChunk wraps every piece with its length, type
 * and checksum. The first frame's pixels go in the ordinary image-data chunk and later frames in
 * frame-data chunks, all numbered by one running sequence.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.IO.Hashing;
using System.Text;

namespace FontIcon2Image.Animation.Encoders;

/// <summary>
/// Writes BGRA frames as an animated PNG (8-bit RGBA, straight alpha) that plays forever.
/// </summary>
public static class ApngEncoder
{
    public static byte[] Encode(IReadOnlyList<byte[]> bgraFrames, int width, int height, int frameRate)
    {
        using var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);

        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;                             // bits per channel
        header[9] = 6;                             // RGBA
        WriteChunk(png, "IHDR", header);

        var animation = new byte[8];               // frame count, then plays: 0 = forever
        BinaryPrimitives.WriteInt32BigEndian(animation, bgraFrames.Count);
        WriteChunk(png, "acTL", animation);

        // fcTL and fdAT chunks share one sequence.
        var sequence = 0;
        // With three frames the numbers run fcTL 0, IDAT (unnumbered), fcTL 1, fdAT 2, fcTL 3,
        // fdAT 4, with no gap or repeat.
        for (var index = 0; index < bgraFrames.Count; ++index)
        {
            var control = new byte[26];
            BinaryPrimitives.WriteInt32BigEndian(control, sequence++);
            BinaryPrimitives.WriteInt32BigEndian(control.AsSpan(4), width);
            BinaryPrimitives.WriteInt32BigEndian(control.AsSpan(8), height);
            BinaryPrimitives.WriteUInt16BigEndian(control.AsSpan(20), 1);    // delay: 1 / frameRate seconds
            // At 25 frames a second each frame is shown for 1/25 s, which is 40 ms.
            BinaryPrimitives.WriteUInt16BigEndian(control.AsSpan(22), (ushort)frameRate);
            // Offsets 0, dispose "none", blend "source": each frame replaces the whole canvas, clear pixels too.
            WriteChunk(png, "fcTL", control);

            var pixels = Compress(bgraFrames[index], width, height);
            if (index == 0)
            {
                // The first frame is also the still picture a plain PNG viewer shows.
                WriteChunk(png, "IDAT", pixels);
            }
            else
            {
                var data = new byte[4 + pixels.Length];
                BinaryPrimitives.WriteInt32BigEndian(data, sequence++);
                pixels.CopyTo(data, 4);
                WriteChunk(png, "fdAT", data);
            }
        }

        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    private static byte[] Compress(byte[] bgra, int width, int height)
    {
        using var output = new MemoryStream();
        // The zlib stream has to be closed before ToArray so its last block and checksum reach
        // output; ToArray still works after closing the zlib stream also closes the MemoryStream.
        using (var zlib = new ZLibStream(output, CompressionLevel.Optimal))
        {
            var row = new byte[1 + width * 4];     // row[0] = 0: no filter
            for (var y = 0; y < height; ++y)
            {
                for (var x = 0; x < width; ++x)
                {
                    // BGRA becomes RGBA: for width 2, pixel x=1 of the first row reads source
                    // bytes 4 to 7 and fills row bytes 5 to 8.
                    var from = (y * width + x) * 4;
                    row[1 + x * 4] = bgra[from + 2];
                    row[2 + x * 4] = bgra[from + 1];
                    row[3 + x * 4] = bgra[from];
                    row[4 + x * 4] = bgra[from + 3];
                }
                zlib.Write(row);
            }
        }
        return output.ToArray();
    }

    private static void WriteChunk(Stream png, string type, byte[] data)
    {
        var typeBytes = Encoding.ASCII.GetBytes(type);
        var crc = new Crc32();
        crc.Append(typeBytes);
        crc.Append(data);

        // The length counts only the data, while the checksum covers type and data; the four-byte
        // buffer is reused for both big-endian numbers.
        var number = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        png.Write(number);
        png.Write(typeBytes);
        png.Write(data);
        BinaryPrimitives.WriteUInt32BigEndian(number, crc.GetCurrentHashAsUInt32());
        png.Write(number);
    }
}
