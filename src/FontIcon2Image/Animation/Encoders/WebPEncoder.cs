/*
 * Encodes a list of same-sized BGRA frame buffers into one looping animated WebP byte array by
 * calling the native libwebp and libwebpmux libraries through P/Invoke. Encode builds animation
 * options and an encoder config, starts a native animation encoder, and then wraps each frame in a
 * WebPPicture, adds it with its millisecond timestamp and frees it. A final frame-less add marks
 * the end time, the result is assembled into native memory, copied into a managed array, and the
 * native buffer and encoder are freed. The private structs mirror native layouts so the Init calls
 * can fill in their defaults.
 */
using System.Runtime.InteropServices;

namespace FontIcon2Image.Animation.Encoders;

/// <summary>
/// Talks to libwebp/libwebpmux directly.
/// </summary>
public static class WebPEncoder
{
    /// <summary>
    /// These values are passed to every Init and New call; libwebp returns zero when they don't
    /// match, and the code turns that into an exception.
    /// </summary>
    private const int EncoderAbiVersion = 0x0210;
    private const int MuxAbiVersion = 0x0109;
    private const string Lib = "libwebp";
    private const string Mux = "libwebpmux";

    /// <summary>
    /// Field order and sizes must match the native struct exactly, because libwebp writes to it by
    /// reference; reordering or dropping a field would corrupt the values after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct WebPConfig
    {
        public int Lossless;
        public float Quality;
        public int Method, ImageHint, TargetSize;
        public float TargetPsnr;
        public int Segments, SnsStrength, FilterStrength, FilterSharpness, FilterType;
        public int Autofilter, AlphaCompression, AlphaFiltering, AlphaQuality;
        public int Pass, ShowCompressed, Preprocessing;
        public int Partitions, PartitionLimit, EmulateJpegSize, ThreadLevel;
        public int LowMemory, NearLossless, Exact, UseDeltaPalette, UseSharpYuv;
        public int QMin, QMax;
    }

    /// <summary>
    /// The Pad fields only reserve space so that the fields after them line up with the native
    /// struct's layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct WebPPicture
    {
        public int UseArgb, Colorspace, Width, Height;
        public IntPtr Y, U, V;
        public int YStride, UvStride;
        public IntPtr A; public int AStride; public uint Pad1A, Pad1B;
        public IntPtr Argb; public int ArgbStride; public uint Pad2A, Pad2B, Pad2C;
        public IntPtr Writer, CustomPtr; public int ExtraInfoType;
        public IntPtr ExtraInfo, Stats;
        public int ErrorCode;
        public IntPtr ProgressHook, UserData;
        public uint Pad3A, Pad3B, Pad3C; public IntPtr Pad4, Pad5;
        public uint Pad6A, Pad6B, Pad6C, Pad6D, Pad6E, Pad6F, Pad6G, Pad6H;
        public IntPtr Memory, MemoryArgb, Pad7A, Pad7B;
    }

    [StructLayout(LayoutKind.Sequential)] private struct WebPData
    {
        public IntPtr Bytes;
        public UIntPtr Size;
    }

    [StructLayout(LayoutKind.Sequential)] private struct WebPMuxAnimParams
    {
        public uint BgColor;
        public int LoopCount;
    }

    [StructLayout(LayoutKind.Sequential)] private struct WebPAnimEncoderOptions
    {
        public WebPMuxAnimParams AnimParams;
        public int MinimizeSize, KMin, KMax, AllowMixed, Verbose;
        public uint PaddingA, PaddingB, PaddingC, PaddingD;
    }

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int WebPConfigInitInternal(ref WebPConfig config, int preset, float quality, int version);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int WebPPictureInitInternal(ref WebPPicture picture, int version);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int WebPPictureImportBGRA(ref WebPPicture picture, byte[] bgra, int stride);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void WebPPictureFree(ref WebPPicture picture);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void WebPFree(IntPtr ptr);

    [DllImport(Mux, CallingConvention = CallingConvention.Cdecl)]
    private static extern int WebPAnimEncoderOptionsInitInternal(ref WebPAnimEncoderOptions options, int version);
    [DllImport(Mux, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr WebPAnimEncoderNewInternal(int width, int height, ref WebPAnimEncoderOptions options, int version);
    [DllImport(Mux, CallingConvention = CallingConvention.Cdecl)]
    private static extern int WebPAnimEncoderAdd(IntPtr encoder, ref WebPPicture frame, int timestampMs, ref WebPConfig config);
    /// <summary>
    /// This overload passes IntPtr.Zero for the frame and config, which the end-of-animation call
    /// below relies on.
    /// </summary>
    [DllImport(Mux, CallingConvention = CallingConvention.Cdecl)]
    private static extern int WebPAnimEncoderAdd(IntPtr encoder, IntPtr frame, int timestampMs, IntPtr config);
    [DllImport(Mux, CallingConvention = CallingConvention.Cdecl)]
    private static extern int WebPAnimEncoderAssemble(IntPtr encoder, ref WebPData data);
    [DllImport(Mux, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr WebPAnimEncoderGetError(IntPtr encoder);
    [DllImport(Mux, CallingConvention = CallingConvention.Cdecl)]
    private static extern void WebPAnimEncoderDelete(IntPtr encoder);

    /// <param name="lossyQuality">null for lossless, 0-100 for lossy.</param>
    public static byte[] Encode(IReadOnlyList<byte[]> bgraFrames, int width, int height, int frameRate, int? lossyQuality = null)
    {
        var options = new WebPAnimEncoderOptions();
        if (WebPAnimEncoderOptionsInitInternal(ref options, MuxAbiVersion) == 0)
        {
            throw new InvalidOperationException("This libwebp version isn't compatible.");
        }

        // A loop count of 0 makes the animation repeat forever.
        options.AnimParams.LoopCount = 0;          // forever
        options.AnimParams.BgColor = 0;
        options.MinimizeSize = 1;
        // Mixing is allowed only in lossy mode, so lossless output stays lossless for every frame.
        options.AllowMixed = lossyQuality.HasValue ? 1 : 0;

        var config = new WebPConfig();
        // Preset 0 is the default preset; when the output is lossless, 75 is passed only because
        // this call needs a quality value.
        if (WebPConfigInitInternal(ref config, /*DEFAULT*/0, lossyQuality ?? 75, EncoderAbiVersion) == 0)
        {
            throw new InvalidOperationException("This libwebp version isn't compatible.");
        }

        if (lossyQuality is null)
        {
            config.Lossless = 1;
        }
        else
        {
            config.Lossless = 0;
            config.UseSharpYuv = 1;
            config.AlphaQuality = 100;             // keep partial alpha intact
        }

        // With Exact off, the encoder may change the RGB values of fully transparent pixels, so
        // only visible colour is kept.
        config.Exact = 0;                          // drop the colour hidden under fully clear pixels
        // Method picks libwebp's trade-off between encoding speed and size.
        config.Method = 4;

        var encoder = WebPAnimEncoderNewInternal(width, height, ref options, MuxAbiVersion);
        if (encoder == IntPtr.Zero)
        {
            throw new InvalidOperationException("libwebp couldn't start an animation.");
        }

        try
        {
            for (var index = 0; index < bgraFrames.Count; ++index)
            {
                var picture = new WebPPicture();
                if (WebPPictureInitInternal(ref picture, EncoderAbiVersion) == 0)
                {
                    throw new InvalidOperationException("This libwebp version isn't compatible.");
                }

                picture.UseArgb = 1;               // every frame is BGRA, so use libwebp's own BGRA import
                picture.Width = width;
                picture.Height = height;

                try
                {
                    // The stride is four bytes per pixel, so a 64-pixel-wide frame has a stride of
                    // 256, and each buffer must hold at least width × height × 4 bytes. This
                    // import allocates the picture's pixel memory, so a zero result is reported as
                    // out of memory.
                    if (WebPPictureImportBGRA(ref picture, bgraFrames[index], width * 4) == 0)
                    {
                        throw new OutOfMemoryException("libwebp couldn't take a frame.");
                    }

                    // Frame 0 starts at 0 ms, and each later frame starts at the time that
                    // Timestamp computes from its index.
                    if (WebPAnimEncoderAdd(encoder, ref picture, Timestamp(index, frameRate), ref config) == 0)
                    {
                        throw new InvalidOperationException(Error(encoder));
                    }
                }
                finally
                {
                    // libwebp allocated it, so libwebp frees it.
                    WebPPictureFree(ref picture);
                }
            }

            // One past the end, so the final frame keeps its full duration.
            if (WebPAnimEncoderAdd(encoder, IntPtr.Zero, Timestamp(bgraFrames.Count, frameRate), IntPtr.Zero) == 0)
            {
                throw new InvalidOperationException(Error(encoder));
            }

            var output = new WebPData();
            if (WebPAnimEncoderAssemble(encoder, ref output) == 0)
            {
                throw new InvalidOperationException(Error(encoder));
            }

            try
            {
                // The native size is cast to int, so the whole output must fit in one managed
                // array.
                var bytes = new byte[(int)output.Size];
                Marshal.Copy(output.Bytes, bytes, 0, bytes.Length);
                return bytes;
            }
            finally
            {
                // The bytes were allocated by libwebp, so they are released with WebPFree after
                // the copy, even when the copy throws.
                WebPFree(output.Bytes);
            }
        }
        finally
        {
            // The encoder is deleted on every exit path, including when a frame add or the
            // assemble step throws.
            WebPAnimEncoderDelete(encoder);
        }
    }

    /// <summary>
    /// The result is rounded to whole milliseconds. At 30 fps, frame 1 gives 33.33, which rounds to
    /// 33, and frame 3 gives exactly 100.
    /// </summary>
    private static int Timestamp(int frame, int frameRate) =>
        (int)Math.Round(frame * 1000d / frameRate);

    /// <summary>
    /// This reads the encoder's last error text and uses a general message when the native string
    /// is null or empty.
    /// </summary>
    private static string Error(IntPtr encoder)
    {
        var message = Marshal.PtrToStringAnsi(WebPAnimEncoderGetError(encoder));
        return message is { Length: > 0 } ? message : "libwebp failed to encode the animation.";
    }
}
