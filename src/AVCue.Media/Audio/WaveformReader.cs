/*
 * Builds a peak waveform for an audio file. LoadAsync clamps the column count, checks a cache
 * keyed on the path, file size, write time and column count, and otherwise decodes on the thread
 * pool. Load decodes at 8000 Hz, takes the largest absolute sample across channels in each frame,
 * and keeps that frame's value in its column if it is higher than what is already there. Columns
 * are chosen in proportion to the frame's place in the reported duration. Read errors give the
 * empty waveform, while cancellation passes through to the caller.
 */
using System.Collections.Concurrent;
using AVCue.Media.Video;
using NAudio.Wave;

namespace AVCue.Media.Audio;

/// <summary>Mono peak envelope of an audio cue, capped at <c>1.0</c>.</summary>
public sealed record WaveformData(TimeSpan Duration, float[] Peaks)
{
    /// <summary>
    /// Shared result for a missing, unreadable or zero-length file; a Peaks array of length 0 marks
    /// it.
    /// </summary>
    public static WaveformData Empty { get; } = new(TimeSpan.Zero, []);
}

/// <summary>
/// Reads an audio cue once, a packet at a time, and reduces it to a fixed number
/// of columns. Only the running maximum per column is kept, so a ten-minute file
/// costs the same memory as a one-second one.
/// </summary>
public static class WaveformReader
{
    /// <summary>
    /// Decode rate, also used to turn the duration into a frame count.
    /// </summary>
    private const int SampleRate = 8000;

    /// <summary>
    /// Shared across all callers; entries are only added or replaced here, never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, WaveformData> Cache = new(StringComparer.Ordinal);

    public static Task<WaveformData> LoadAsync(string filePath, int buckets, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        // Example: 10 columns becomes 64, and 10000 becomes 4096.
        buckets = Math.Clamp(buckets, 64, 4096);
        var key = CacheKey(filePath, buckets);
        if (Cache.TryGetValue(key, out var cached))
        {
            return Task.FromResult(cached);
        }

        // The token is passed to Task.Run as well, so a request cancelled before it starts never
        // decodes.
        return Task.Run(() =>
        {
            var waveform = Load(filePath, buckets, cancellationToken);
            // A failed or empty read may succeed later, so only a real waveform is kept.
            if (waveform.Peaks.Length > 0)
            {
                Cache[key] = waveform;
            }

            return waveform;
        }, cancellationToken);
    }

    private static string CacheKey(string filePath, int buckets)
    {
        try
        {
            var info = new FileInfo(filePath);
            // Size and write time are in the key, so a file changed on disk misses the cache.
            return $"{filePath}|{info.Length}|{info.LastWriteTimeUtc.Ticks}|{buckets}";
        }
        catch (Exception)
        {
            // When the file details cannot be read, the key holds only the path and column count.
            return $"{filePath}|{buckets}";
        }
    }

    private static WaveformData Load(string filePath, int buckets, CancellationToken cancellationToken)
    {
        if (!File.Exists(filePath))
        {
            return WaveformData.Empty;
        }

        FfmpegAudioReader? reader = null;
        try
        {
            reader = new FfmpegAudioReader(filePath, SampleRate, false, TimeSpan.Zero);
            var duration = reader.Duration;
            if (duration <= TimeSpan.Zero)
            {
                return WaveformData.Empty;
            }

            var channels = reader.WaveFormat.Channels;
            if (channels <= 0)
            {
                return WaveformData.Empty;
            }

            var peaks = new float[buckets];
            // Example: 2.5 s gives 20000 frames; the value is kept at 1 or more for the division
            // below.
            var totalFrames = Math.Max(1.0, duration.TotalSeconds * SampleRate);
            // Room for 8192 frames of interleaved samples per read.
            var scratch = new float[8192 * channels];
            long frame = 0;

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var read = reader.Read(scratch);
                if (read <= 0)
                {
                    break;
                }

                var frames = read / channels;
                for (var f = 0; f < frames; f++)
                {
                    var peak = 0f;
                    for (var c = 0; c < channels; c++)
                    {
                        var sample = MathF.Abs(scratch[f * channels + c]);
                        if (sample > peak)
                        {
                            peak = sample;
                        }
                    }

                    // Example: with 64 columns and 20000 frames, frame 10000 lands in column 32;
                    // frames past the reported duration are clamped into the last column.
                    var index = (int)Math.Min(buckets - 1, frame * buckets / totalFrames);
                    if (peak > peaks[index])
                    {
                        peaks[index] = peak;
                    }

                    frame++;
                }
            }

            for (var i = 0; i < peaks.Length; i++)
            {
                if (peaks[i] > 1f)
                {
                    peaks[i] = 1f;
                }
            }

            return new WaveformData(duration, peaks);
        }
        catch (InvalidOperationException)
        {
            return WaveformData.Empty;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than turned into an empty result, so the caller sees
            // the task cancelled.
            throw;
        }
        catch (Exception)
        {
            return WaveformData.Empty;
        }
        finally
        {
            // Runs on every path, including early returns and cancellation.
            reader?.Dispose();
        }
    }
}
