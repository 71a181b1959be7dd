using System.Buffers.Binary;
using System.IO.Hashing;
using System.Text;
using FontIcon2Image.Animation.Encoders;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace FontIcon2Image.Tests;

public class AnimationEncoderTests
{
    private const int Size = 4, FrameRate = 25;

    /// <summary>Three frames: the top half opaque in a colour that changes, the bottom half clear.</summary>
    private static List<byte[]> Frames() => [.. Enumerable.Range(0, 3).Select(i =>
    {
        var bgra = new byte[Size * Size * 4];
        for (var p = 0; p < Size * Size / 2; ++p)
        {
            bgra[p * 4] = (byte)(100 * i);
            bgra[p * 4 + 1] = 200;
            bgra[p * 4 + 2] = 30;
            bgra[p * 4 + 3] = 255;
        }
        return bgra;
    })];

    [Fact]
    public void GifLoopsForeverWithTheFrameRatesDelayAndKeepsClearPixels()
    {
        using var gif = Image.Load<Rgba32>(GifEncoder.Encode(Frames(), Size, Size, FrameRate, dither: false));

        Assert.Equal([4, 4, 4], gif.Frames.Select((ImageFrame<Rgba32> frame) => frame.Metadata.GetGifMetadata().FrameDelay));
        Assert.Equal(0, gif.Metadata.GetGifMetadata().RepeatCount);
        Assert.Equal(new Rgba32(30, 200, 100, 255), gif.Frames[1][0, 0]);
        Assert.Equal(0, gif.Frames[1][0, Size - 1].A);
    }

    [Fact]
    public void GifDithersOnlyWhenAsked()
    {
        // More colours than a GIF palette holds, so the two ways of fitting them differ.
        byte[] gradient = [.. Enumerable.Range(0, 32 * 32).SelectMany(p => new[] { (byte)(p * 8), (byte)(p / 4), (byte)p, (byte)255 })];

        Assert.NotEqual(GifEncoder.Encode([gradient], 32, 32, FrameRate, dither: false),
            GifEncoder.Encode([gradient], 32, 32, FrameRate, dither: true));
    }

    [Fact]
    public void ApngHoldsEveryFrameInChunksWithValidCrcs()
    {
        var apng = ApngEncoder.Encode(Frames(), Size, Size, FrameRate);

        var chunks = new List<(string Type, byte[] Data)>();
        for (var at = 8; at < apng.Length;)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(apng.AsSpan(at));
            var typeAndData = apng.AsSpan(at + 4, 4 + length);
            Assert.Equal(Crc32.HashToUInt32(typeAndData), BinaryPrimitives.ReadUInt32BigEndian(apng.AsSpan(at + 8 + length)));
            chunks.Add((Encoding.ASCII.GetString(typeAndData[..4]), typeAndData[4..].ToArray()));
            at += 12 + length;
        }

        Assert.Equal(["IHDR", "acTL", "fcTL", "IDAT", "fcTL", "fdAT", "fcTL", "fdAT", "IEND"], chunks.Select(c => c.Type));
        var animation = chunks[1].Data;
        Assert.Equal((3, 0), (BinaryPrimitives.ReadInt32BigEndian(animation), BinaryPrimitives.ReadInt32BigEndian(animation.AsSpan(4))));
        Assert.Equal([0, 1, 2, 3, 4], chunks.Where(c => c.Type is "fcTL" or "fdAT").Select(c => BinaryPrimitives.ReadInt32BigEndian(c.Data)));
        Assert.All(chunks.Where(c => c.Type == "fcTL"), c => Assert.Equal((1, FrameRate),
            (BinaryPrimitives.ReadUInt16BigEndian(c.Data.AsSpan(20)), BinaryPrimitives.ReadUInt16BigEndian(c.Data.AsSpan(22)))));

        // A plain PNG reader sees the first frame, in RGBA with its alpha straight.
        using var still = Image.Load<Rgba32>(apng);
        Assert.Equal(new Rgba32(30, 200, 0, 255), still[0, 0]);
        Assert.Equal(0, still[0, Size - 1].A);
    }

    [Fact]
    public void WebPIsAnAnimationOfEveryFrame()
    {
        var webP = WebPEncoder.Encode(Frames(), Size, Size, FrameRate);

        Assert.Equal("RIFF", Encoding.ASCII.GetString(webP, 0, 4));
        Assert.Equal("WEBP", Encoding.ASCII.GetString(webP, 8, 4));
        var chunks = new List<string>();
        for (var at = 12; at < webP.Length;)
        {
            chunks.Add(Encoding.ASCII.GetString(webP, at, 4));
            at += 8 + (BinaryPrimitives.ReadInt32LittleEndian(webP.AsSpan(at + 4)) + 1) / 2 * 2;
        }
        Assert.Contains("ANIM", chunks);
        Assert.Equal(3, chunks.Count(c => c == "ANMF"));
    }
}
