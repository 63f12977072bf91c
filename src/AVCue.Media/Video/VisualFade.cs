using System.Diagnostics;
using AVCue.Core.Video;

namespace AVCue.Media.Video;

/// <summary>
/// The opacity of a picture over its fade-in and fade-out. The fade-in follows the caller's
/// clock; a fade-out runs on its own clock from the level the picture had when it began.
/// Playback and a fade-out read it from different threads.
/// </summary>
internal sealed class VisualFade
{
    /// <summary>One fade step, about a frame at 60 Hz.</summary>
    public static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(16);

    private readonly object _sync = new();
    private TimeSpan _fadeIn;
    private float _level = 1f;
    private bool _fadingOut;
    private float _fadeOutFrom;
    private TimeSpan _fadeOutLength;
    private long _fadeOutStarted;

    /// <summary>The longer of the cue's own fade-in and a transition's fade-in wins.</summary>
    public void SetFadeIn(TimeSpan duration)
    {
        lock (_sync)
        {
            // A fade-in only ever lengthens. A shorter or zero duration leaves it unchanged.
            if (duration > _fadeIn) _fadeIn = duration;
        }
    }

    /// <summary>
    /// Opacity <paramref name="sinceStart"/> after the start gate released: a linear rise over the
    /// fade-in, or, once a fade-out has started, its fall to exactly 0 whatever the argument.
    /// </summary>
    public float Opacity(TimeSpan sinceStart)
    {
        lock (_sync)
        {
            if (!_fadingOut)
            {
                // The level is kept so a fade-out starts from it. With a 2 s fade-in, 0.5 s gives
                // 0.25.
                _level = _fadeIn > TimeSpan.Zero
                    ? (float)Math.Clamp(sinceStart / _fadeIn, 0.0, 1.0)
                    : 1f;
                return _level;
            }

            // _fadingOut is never reset, so once a fade-out begins the picture never comes back.
            return FadingLevelLocked();
        }
    }

    /// <summary>
    /// Starts falling from the present level over <paramref name="duration"/>, unless a fade-out
    /// already running ends sooner. Returns the length of the fade now running; zero cuts at once.
    /// </summary>
    public TimeSpan StartFadeOut(TimeSpan duration)
    {
        lock (_sync)
        {
            if (duration < TimeSpan.Zero) duration = TimeSpan.Zero;
            if (_fadingOut)
            {
                var remaining = RemainingLocked();
                // A running fade that ends sooner is kept, and its remaining time is returned.
                if (remaining <= duration) return remaining;
                // A longer fade restarts from the level shown now, not from the first fade's
                // start.
                _fadeOutFrom = FadingLevelLocked();
            }
            else
            {
                _fadeOutFrom = _level;
                _fadingOut = true;
            }

            _fadeOutLength = duration;
            _fadeOutStarted = Stopwatch.GetTimestamp();
            return duration;
        }
    }

    /// <summary>
    /// Starts a fade-out and redraws <paramref name="outputs"/> a frame at a time until the picture
    /// is gone or <paramref name="preempted"/> tells that a newer cue took the outputs.
    /// </summary>
    public async Task FadeOutAsync(IVideoOutputSession[] outputs, TimeSpan duration, Func<bool> preempted,
        CancellationToken cancellationToken)
    {
        // A zero-length fade draws nothing here; the level already reads 0.
        if (StartFadeOut(duration) <= TimeSpan.Zero) return;
        try
        {
            while (true)
            {
                var opacity = Opacity(TimeSpan.Zero);
                outputs.ApplyOpacity(opacity);
                // The check comes after drawing, so the final 0 reaches the outputs.
                if (opacity <= 0 || preempted()) break;
                await Task.Delay(FrameInterval, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }

    private float FadingLevelLocked()
    {
        var remaining = RemainingLocked();
        // A linear fall: starting at 0.8 over 2 s with 0.5 s left gives 0.2. The remaining > 0
        // test also avoids dividing by a zero length.
        return remaining > TimeSpan.Zero ? _fadeOutFrom * (float)(remaining / _fadeOutLength) : 0f;
    }

    private TimeSpan RemainingLocked()
    {
        var remaining = _fadeOutLength - Stopwatch.GetElapsedTime(_fadeOutStarted);
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }
}
