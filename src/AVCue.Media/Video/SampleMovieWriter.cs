using System.Text;

namespace AVCue.Media.Video;

/// <summary>
/// Writes a dependency-free uncompressed AVI test movie: 24-bit BGR colour bars with an interleaved
/// 16-bit PCM 440 Hz tone and an idx1 index, so the demo video plays without any encoder installed.
/// </summary>
public static class SampleMovieWriter
{
    /// <summary>
    /// A 320-pixel row is 960 bytes, already a multiple of 4, so frames are 172,800 bytes.
    /// </summary>
    private const int Width = 320;
    private const int Height = 180;
    private const int FramesPerSecond = 25;
    /// <summary>
    /// 4 seconds, so 100 frames.
    /// </summary>
    private const int FrameCount = 4 * FramesPerSecond;
    private const int SampleRate = 48_000;
    private const int Channels = 2;
    private const int BlockAlign = Channels * 2;
    /// <summary>
    /// 48,000 / 25 = 1,920 samples a frame, so each audio chunk is 7,680 bytes.
    /// </summary>
    private const int SamplesPerFrame = SampleRate / FramesPerSecond;

    public static string EnsureDemoMovie()
    {
        var dir = Path.Combine(Path.GetTempPath(), "AVCue");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, $"demo-movie-{Width}x{Height}.avi");
        // An existing file is reused. The name carries the frame size.
        if (File.Exists(path)) return path;
        // The file is written under a temporary name and then moved, so a half-written movie never
        // sits at the final path.
        var temporary = path + ".tmp";
        Write(temporary);
        File.Move(temporary, path, overwrite: true);
        return path;
    }

    private static void Write(string path)
    {
        int stride = (Width * 3 + 3) & ~3;
        int frameBytes = stride * Height;
        int audioBytes = SamplesPerFrame * BlockAlign;
        // The 4 bytes hold the 'movi' type, and each frame adds two 8-byte chunk headers. Both
        // payloads are even, so no RIFF pad byte is needed.
        int moviBytes = 4 + FrameCount * (8 + frameBytes + 8 + audioBytes);
        // Each index entry is 16 bytes, and there are two per frame.
        int indexBytes = FrameCount * 2 * 16;
        // 'strl' type, strh header and body, strf header, then a 40-byte BITMAPINFOHEADER. The
        // audio list has a 16-byte PCM format instead.
        const int videoListBytes = 4 + 8 + 56 + 8 + 40;
        const int audioListBytes = 4 + 8 + 56 + 8 + 16;
        // 'hdrl' type, avih header and body, then the two stream lists, each behind its own 8-byte
        // LIST header.
        const int headerListBytes = 4 + 8 + 56 + 8 + videoListBytes + 8 + audioListBytes;
        int riffBytes = 4 + 8 + headerListBytes + 8 + moviBytes + 8 + indexBytes;

        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        using var writer = new BinaryWriter(stream, Encoding.ASCII);
        // Through an ASCII BinaryWriter, each code character is one byte and each int is
        // little-endian.
        void Chunk(string code, int size) { writer.Write(code.ToCharArray()); writer.Write(size); }
        void List(string type, int size) { Chunk("LIST", size); writer.Write(type.ToCharArray()); }

        Chunk("RIFF", riffBytes);
        writer.Write("AVI ".ToCharArray());
        List("hdrl", headerListBytes);
        Chunk("avih", 56);
        // Microseconds per frame: 40,000.
        writer.Write(1_000_000 / FramesPerSecond);
        // Peak data rate: (172,800 + 7,680) × 25 = 4,512,000 bytes a second.
        writer.Write((frameBytes + audioBytes) * FramesPerSecond);
        writer.Write(0);
        writer.Write(0x10 | 0x100); // AVIF_HASINDEX | AVIF_ISINTERLEAVED
        writer.Write(FrameCount);
        writer.Write(0);
        // Two streams: video and audio.
        writer.Write(2);
        writer.Write(frameBytes);
        writer.Write(Width);
        writer.Write(Height);
        writer.Write(new byte[16]);

        List("strl", videoListBytes);
        StreamHeader(writer, "vids", "DIB ", FramesPerSecond, FrameCount, frameBytes, 0, Width, Height);
        Chunk("strf", 40);
        writer.Write(40);
        writer.Write(Width);
        writer.Write(Height); // positive: bottom-up rows
        writer.Write((short)1);
        writer.Write((short)24);
        writer.Write(0); // BI_RGB
        writer.Write(frameBytes);
        writer.Write(new byte[16]);

        List("strl", audioListBytes);
        // Scale 1 over rate 48,000 counts samples, so the length is 100 × 1,920 = 192,000. Each
        // sample is a 4-byte block.
        StreamHeader(writer, "auds", "\0\0\0\0", SampleRate, FrameCount * SamplesPerFrame, audioBytes, BlockAlign, 0, 0);
        Chunk("strf", 16);
        writer.Write((short)1); // WAVE_FORMAT_PCM
        writer.Write((short)Channels);
        writer.Write(SampleRate);
        writer.Write(SampleRate * BlockAlign);
        writer.Write((short)BlockAlign);
        writer.Write((short)16);

        // Every frame is the same picture, and the audio buffer is refilled for each chunk.
        var frame = ColourBars(stride);
        var audio = new byte[audioBytes];
        List("movi", moviBytes);
        for (int index = 0; index < FrameCount; index++)
        {
            Chunk("00db", frameBytes);
            writer.Write(frame);
            for (int sample = 0; sample < SamplesPerFrame; sample++)
            {
                long n = (long)index * SamplesPerFrame + sample;
                // The sample index runs on across chunks, so the tone has no phase jump at chunk
                // edges. The amplitude is 20% of full scale.
                short value = (short)(Math.Sin(2 * Math.PI * 440 * n / SampleRate) * 0.2 * short.MaxValue);
                for (int channel = 0; channel < Channels; channel++)
                    BitConverter.TryWriteBytes(audio.AsSpan(sample * BlockAlign + channel * 2, 2), value);
            }
            Chunk("01wb", audioBytes);
            writer.Write(audio);
        }

        // Offsets count from the 'movi' list type, as players expect.
        Chunk("idx1", indexBytes);
        // The 4 skips the 'movi' type. Entries point at chunk headers, so the first audio chunk is
        // at 4 + 8 + 172,800 = 172,812.
        int offset = 4;
        for (int index = 0; index < FrameCount; index++)
        {
            // The size slot written by Chunk is the entry's flags field here.
            Chunk("00db", 0x10); // AVIIF_KEYFRAME
            writer.Write(offset);
            writer.Write(frameBytes);
            offset += 8 + frameBytes;
            Chunk("01wb", 0x10);
            writer.Write(offset);
            writer.Write(audioBytes);
            offset += 8 + audioBytes;
        }
    }

    /// <summary>An AVISTREAMHEADER counting <paramref name="rate"/> units a second.</summary>
    private static void StreamHeader(BinaryWriter writer, string type, string handler,
        int rate, int length, int bufferSize, int sampleSize, short width, short height)
    {
        writer.Write("strh".ToCharArray());
        writer.Write(56);
        writer.Write(type.ToCharArray());
        writer.Write(handler.ToCharArray());
        writer.Write(0); // flags
        writer.Write(0); // priority and language
        writer.Write(0); // initial frames
        writer.Write(1); // scale
        writer.Write(rate);
        writer.Write(0); // start
        writer.Write(length);
        writer.Write(bufferSize);
        writer.Write(-1); // default quality
        writer.Write(sampleSize);
        writer.Write((short)0); // frame rectangle
        writer.Write((short)0);
        writer.Write(width);
        writer.Write(height);
    }

    /// <summary>One bottom-up BGR frame of the seven 75% bars, white through blue.</summary>
    private static byte[] ColourBars(int stride)
    {
        ReadOnlySpan<int> bars = [0xBFBFBF, 0xBFBF00, 0x00BFBF, 0x00BF00, 0xBF00BF, 0xBF0000, 0x0000BF];
        var frame = new byte[stride * Height];
        for (int x = 0; x < Width; x++)
        {
            // x × 7 / 320 picks the bar, so each bar is about 45.7 pixels wide.
            int rgb = bars[x * bars.Length / Width];
            for (int y = 0; y < Height; y++)
            {
                int p = y * stride + x * 3;
                // Low byte first gives B, G, R.
                frame[p] = (byte)rgb;
                frame[p + 1] = (byte)(rgb >> 8);
                frame[p + 2] = (byte)(rgb >> 16);
            }
        }
        return frame;
    }
}
