using System.Collections.Concurrent;

namespace AVCue.Media.Video;

/// <summary>
/// Non-prime duration probes for UI metadata. Video can use the FFmpeg container header
/// directly; audio falls back to the FFmpeg audio stream header without opening a virtual device
/// or ProAudio task.
/// </summary>
public static class MediaProbe
{
    /// <summary>
    /// Reads only the FFmpeg container/video header; callers can batch metadata without NAudio.
    /// Use <see cref="TryGetDuration(string, out TimeSpan)"/> for media of unknown type
    /// on a background worker.
    /// </summary>
    public static bool TryGetVideoDuration(string filePath, out TimeSpan duration)
    {
        duration = TimeSpan.Zero;
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return false;
        try
        {
            using var stream = FfmpegStream.Open(filePath, FFmpeg.AutoGen.AVMediaType.AVMEDIA_TYPE_VIDEO);
            duration = stream.Duration;
            // Zero or unknown length counts as failure.
            return duration > TimeSpan.Zero;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static bool TryGetDuration(string filePath, out TimeSpan duration)
    {
        duration = TimeSpan.Zero;
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return false;
        FileInfo file;
        try { file = new FileInfo(filePath); }
        catch (Exception) { return false; }
        // Length and last-write time in the key make an edited or replaced file at the same path
        // probe again. Keys compare ordinally, so paths differing only in case are separate
        // entries.
        var cacheKey = $"{filePath}|{file.Length}|{file.LastWriteTimeUtc.Ticks}";
        if (DurationCache.TryGetValue(cacheKey, out var cached))
        {
            duration = cached.Duration;
            return duration > TimeSpan.Zero;
        }
        // Batch metadata probes repeatedly hit the same media when a cue list scrolls or two editors
        // reopen. Failed probes are also cached so one unreadable file cannot stall every refresh.
        var found = TryProbe(filePath, out duration);
        // A failed probe is stored with zero duration, so later hits return false without
        // reopening the file.
        DurationCache[cacheKey] = (file.Length, file.LastWriteTimeUtc, duration);
        return found;
    }

    private static readonly ConcurrentDictionary<string, (long Length, DateTime UtcWriteTime, TimeSpan Duration)>
        DurationCache = new(StringComparer.Ordinal);

    private static bool TryProbe(string filePath, out TimeSpan duration)
    {
        // Video header first; the audio stream is tried when there is no video stream or it
        // reports no positive duration.
        if (TryGetVideoDuration(filePath, out duration)) return true;
        try
        {
            using var stream = FfmpegStream.Open(filePath, FFmpeg.AutoGen.AVMediaType.AVMEDIA_TYPE_AUDIO);
            duration = stream.Duration;
            return duration > TimeSpan.Zero;
        }
        catch (Exception)
        {
            duration = TimeSpan.Zero;
            return false;
        }
    }
}
