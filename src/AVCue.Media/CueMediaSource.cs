/*
 * Turns a cue into a playing media session by dispatching on its concrete type on a thread-pool
 * task. Audio cues go straight to the audio router. Video and image cues first check their file
 * and resolve their target displays, then open one output session per display with the resolved
 * cross-fade length, and only then build the decoder-backed session. If a step fails after the
 * output sessions are opened, everything opened so far is cleared and disposed and the exception
 * is rethrown.
 */
using AVCue.Core.Cues;
using AVCue.Core.Engine;
using AVCue.Core.Video;
using AVCue.Media.Audio;
using AVCue.Media.Video;

namespace AVCue.Media;

/// <summary>
/// Opens cues against the real FFmpeg pipelines. Audio plays through the
/// shared <see cref="AudioOutputRouter"/>; video opens a session on every
/// output the cue targets.
/// </summary>
public sealed class CueMediaSource(AudioOutputRouter audio, IVideoOutputRouter video) : IMediaSource
{
    private readonly AudioOutputRouter _audio = audio ?? throw new ArgumentNullException(nameof(audio));
    private readonly IVideoOutputRouter _video = video ?? throw new ArgumentNullException(nameof(video));

    /// <summary>
    /// A zero hint means no operator fade, so CrossFadeDuration falls back to the cue's own
    /// transition.
    /// </summary>
    public Task<IMediaSession> OpenAsync(Cue cue, CancellationToken cancellationToken)
        => OpenAsync(cue, TimeSpan.Zero, cancellationToken);

    public Task<IMediaSession> OpenAsync(Cue cue, TimeSpan crossFadeDuration, CancellationToken cancellationToken)
        => OpenAsync(cue, crossFadeDuration, isOverride: false, cancellationToken);

    public Task<IMediaSession> OpenAsync(
        Cue cue, TimeSpan crossFadeDuration, bool isOverride, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(cue);
        // A cancelled token or a null cue throws synchronously, before any work is queued. The
        // token given to Task.Run only stops a task that has not started, so after that only the
        // image frame wait observes it.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.Run<IMediaSession>(() =>
        {
            // An unsupported cue type throws inside the task, so the caller sees it as a faulted
            // task.
            return cue switch
            {
                AudioCue audioCue => _audio.Open(audioCue),
                VideoCue videoCue => OpenVideo(videoCue, crossFadeDuration, isOverride),
                ImageCue imageCue => OpenImage(imageCue, crossFadeDuration, isOverride, cancellationToken),
                _ => throw new NotSupportedException(
                    $"Cue type '{cue.GetType().Name}' does not produce media."),
            };
        }, cancellationToken);
    }

    /// <summary>
    /// Cross-fade length for the new picture: the operator's explicit fade
    /// wins, else the cue's own crossfade transition. A cut is 0 — instant.
    /// </summary>
    private static TimeSpan CrossFadeDuration(Cue cue, TimeSpan hint)
    {
        // A 2 s hint returns 2 s even for a cut cue. A zero hint on a cue whose CrossFade
        // transition lasts 1.5 s returns 1.5 s. Any other case returns zero.
        if (hint > TimeSpan.Zero)
        {
            return hint;
        }

        return cue.Transition == CueTransition.CrossFade ? cue.TransitionDuration : TimeSpan.Zero;
    }

    private IMediaSession OpenVideo(VideoCue cue, TimeSpan crossFadeHint, bool isOverride)
    {
        if (string.IsNullOrWhiteSpace(cue.FilePath))
        {
            throw new InvalidOperationException($"Cue {cue.Number} has no video file. Choose a file in the inspector.");
        }

        if (!File.Exists(cue.FilePath))
        {
            throw new FileNotFoundException($"Video file not found: {cue.FilePath}", cue.FilePath);
        }

        IReadOnlyList<IVideoOutput> outputs = _video.Resolve(cue.DisplayIds);
        // An empty result aborts before any output session exists, so nothing needs cleanup yet.
        if (outputs.Count == 0)
        {
            throw new InvalidOperationException(
                $"Cue {cue.Number} has no display to play on. Choose a display in the inspector, or connect a second screen.");
        }

        var sessions = new List<IVideoOutputSession>(outputs.Count);
        FfmpegVideoDecoder? decoder = null;
        IVideoAudioOutput? audio = null;
        try
        {
            TimeSpan crossFade = CrossFadeDuration(cue, crossFadeHint);
            foreach (IVideoOutput output in outputs)
            {
                // Output sessions open before the decoder, so a decoder failure reaches the catch
                // with sessions to clear.
                sessions.Add(output.OpenSession(crossFade, isOverride));
            }

            decoder = new FfmpegVideoDecoder(cue.FilePath!, cue.Loop, cue.StartAt, cue.EndAt);
            // The in point is kept only if it lies strictly inside the file. With StartAt 90 s on
            // a 60 s file, playback starts at 0.
            TimeSpan startAt = cue.StartAt > TimeSpan.Zero && cue.StartAt < decoder.Duration ? cue.StartAt : TimeSpan.Zero;
            if (cue.EndAt is { } outPoint)
            {
                // The check uses the clamped start, so an out point of 30 s with StartAt 90 s on a
                // 60 s file passes, because the start has fallen back to 0.
                if (outPoint <= startAt)
                {
                    throw new InvalidOperationException($"Cue {cue.Number} has an out point at or before its in point.");
                }
            }

            // An out point past the end of the file is capped at the decoded duration.
            TimeSpan sectionEnd = cue.EndAt is { } trimOut && trimOut < decoder.Duration
                ? trimOut
                : decoder.Duration;
            audio = _audio.TryOpenVideoAudio(cue);
            TimeSpan sectionDuration = sectionEnd - startAt;
            if (sectionDuration < TimeSpan.Zero)
            {
                sectionDuration = TimeSpan.Zero;
            }

            // A looping cue passes a null length, so the session has no fixed end. Otherwise
            // StartAt 10 s and EndAt 25 s give 15 s.
            return new VideoCueSession(
                decoder,
                sessions.ToArray(),
                cue.Loop ? null : sectionDuration,
                audio,
                cue.FadeIn,
                cue.HoldLastFrame,
                startAt,
                sectionEnd);
        }
        catch (Exception)
        {
            // Audio and decoder are released first, then each display is cleared and its session
            // disposed. Per-session exceptions are swallowed so one bad output neither stops the
            // rest nor hides the rethrown error.
            audio?.Dispose();
            decoder?.Dispose();
            foreach (IVideoOutputSession session in sessions)
            {
                try { session.Clear(); session.Dispose(); } catch (Exception) { }
            }

            throw;
        }
    }

    private IMediaSession OpenImage(
        ImageCue cue, TimeSpan crossFadeHint, bool isOverride, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(cue.FilePath))
        {
            throw new InvalidOperationException($"Cue {cue.Number} has no image file. Choose a file in the inspector.");
        }

        if (!File.Exists(cue.FilePath))
        {
            throw new FileNotFoundException($"Image file not found: {cue.FilePath}", cue.FilePath);
        }

        IReadOnlyList<IVideoOutput> outputs = _video.Resolve(cue.DisplayIds);
        if (outputs.Count == 0)
        {
            throw new InvalidOperationException(
                $"Cue {cue.Number} has no display to show on. Choose a display in the inspector, or connect a second screen.");
        }

        var sessions = new List<IVideoOutputSession>(outputs.Count);
        FfmpegVideoDecoder? decoder = null;
        try
        {
            TimeSpan crossFade = CrossFadeDuration(cue, crossFadeHint);
            foreach (IVideoOutput output in outputs)
            {
                sessions.Add(output.OpenSession(crossFade, isOverride));
            }

            // Decode the single frame through pipeline.
            decoder = new FfmpegVideoDecoder(cue.FilePath!, false, TimeSpan.Zero, null);
            decoder.Start();
            // Waits up to 5000 ms for the first frame. On timeout, the decoder's recorded Failure
            // tells a decode error apart from a file that yields nothing. Cancellation during the
            // wait also runs the cleanup below.
            if (!decoder.Frames.TryTake(out VideoFrame frame, 5000, cancellationToken))
            {
                Exception? failure = decoder.Failure;
                throw failure is not null
                    ? new InvalidOperationException("Image decoding failed.", failure)
                    : new InvalidOperationException("The image file produced no frame.");
            }

            // The decoder is nulled after disposal so the catch cannot dispose it twice; the
            // session keeps only the decoded frame.
            decoder.Dispose();
            decoder = null;

            // Any scaling other than Crop maps to Fit.
            var scaling = cue.Scaling == ImageScaling.Crop ? VideoScalingMode.Crop : VideoScalingMode.Fit;
            // HoldUntilNextGo passes a null duration, so the picture stays until replaced;
            // otherwise the cue's Duration bounds it.
            return new ImageCueSession(
                frame,
                sessions.ToArray(),
                cue.HoldUntilNextGo ? null : cue.Duration,
                scaling,
                cue.FadeIn,
                cue.FadeOut);
        }
        catch (Exception)
        {
            decoder?.Dispose();
            foreach (IVideoOutputSession session in sessions)
            {
                try { session.Clear(); session.Dispose(); } catch (Exception) { }
            }

            throw;
        }
    }
}
