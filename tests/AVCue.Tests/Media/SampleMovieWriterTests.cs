/*
 * Checks the demo movie by reading RIFF/AVI header fields at fixed offsets and counting video
 * chunks in its index.
 */
using System.Buffers.Binary;
using System.Text;
using AVCue.Media.Video;

namespace AVCue.Tests.Media;

public class SampleMovieWriterTests
{
    [Fact]
    public void DemoMovieIsAnIndexedFourSecondAviWithVideoAndAudio()
    {
        var bytes = File.ReadAllBytes(SampleMovieWriter.EnsureDemoMovie());
        int Int(int offset) => BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset));
        string Code(int offset) => Encoding.ASCII.GetString(bytes, offset, 4);

        Assert.Equal(("RIFF", bytes.Length - 8, "AVI ", "avih"), (Code(0), Int(4), Code(8), Code(24)));
        int frames = Int(48);
        Assert.Equal(2, Int(56));
        // Frame count times microseconds per frame must equal four million, which is four seconds.
        Assert.Equal(4_000_000L, (long)frames * Int(32));
        Assert.Equal(("vids", frames, "auds"), (Code(108), Int(140), Code(232)));

        int at = 12;
        while (Code(at) != "idx1") at += 8 + Int(at + 4);
        // Each index entry is 16 bytes, and "00db" marks a video frame of stream 0.
        int videoChunks = Enumerable.Range(0, Int(at + 4) / 16).Count(k => Code(at + 8 + 16 * k) == "00db");
        Assert.Equal(frames, videoChunks);
    }
}
