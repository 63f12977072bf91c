using AVCue.Core.Video;

namespace AVCue.Media.Video;

/// <summary>
/// Small, presentation-independent thumbnail probes. They return BGRA frames that the UI can display
/// inside a channel editor without creating a real playback window or opening hardware output.
/// </summary>
public static class MediaPreview
{
    public static VideoFrame? TryReadFrame(string filePath, TimeSpan position,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return null;
        FfmpegVideoDecoder? decoder = null;
        try
        {
            // Negative positions are clamped to zero, so a preview before the start shows the
            // first frame instead of failing.
            decoder = new FfmpegVideoDecoder(filePath, loop: false,
                startAt: position < TimeSpan.Zero ? TimeSpan.Zero : position);
            decoder.Start();
            // Waits at most 5 seconds for the first decoded frame; a timeout returns null, while
            // cancellation throws and is rethrown below.
            return decoder.Frames.TryTake(out var frame, millisecondsTimeout: 5000,
                cancellationToken)
                ? frame
                : null;
        }
        catch (OperationCanceledException) { throw; }
        // Previews are opportunistic: returning no frame leaves the editor usable
        // when a frame cannot be read.
        catch (Exception) { return null; }
        finally { decoder?.Dispose(); }
    }
}
