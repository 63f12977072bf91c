using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace AVCue.Media.Video;

internal static class FfmpegError
{
    public static void ThrowIfNegative(int code, string operation)
    {
        // Zero and positive results count as success, so calls returning counts or indexes pass
        // through.
        if (code >= 0)
            return;

        throw new InvalidOperationException($"{operation} failed: {Describe(code)} ({code}).");
    }

    public static unsafe string Describe(int code)
    {
        const int bufferSize = 512;
        byte* buffer = stackalloc byte[bufferSize];

        // A negative result means FFmpeg has no text for this code, and the buffer is not read.
        if (ffmpeg.av_strerror(code, buffer, bufferSize) < 0)
            return "unknown FFmpeg error";

        return Marshal.PtrToStringAnsi((nint)buffer) ?? "unknown FFmpeg error";
    }

    /// <summary>
    /// True when the decoder or demuxer simply needs more input (EAGAIN).
    /// </summary>
    public static bool IsAgain(int code) => code == ffmpeg.AVERROR(ffmpeg.EAGAIN);

    public static bool IsEndOfFile(int code) => code == ffmpeg.AVERROR_EOF;
}
