/*
 * Shows one still frame on every output, presenting it again on a timer while a fade sets its
 * opacity, and stops after an optional duration. PrimeAsync stores the shared start gate, whose
 * release time drives the fade curve, and PlayAsync loops until the duration runs out or it is
 * cancelled. A preemption from any output, PanicStop, or the end of FadeOutAsync cancels the
 * internal token source. The int fields are 0/1 flags changed through Interlocked so that repeated
 * stops and disposals act once.
 */
using AVCue.Core.Engine;
using AVCue.Core.Video;

namespace AVCue.Media.Video;

/// <summary>
/// A still image has a known drawing size but no audio clock or repeated decoder. Presenting it instantly
/// also gives the caller a video-ready gate before audio starts.
/// </summary>
internal sealed class ImageCueSession : IMediaSession
{
    private readonly VideoFrame _frame;
    private readonly IVideoOutputSession[] _outputs;
    private readonly TimeSpan? _duration;
    private readonly VideoScalingMode _scaling;
    private readonly VisualFade _fade = new();
    private readonly TimeSpan _fadeOut;
    private bool _naturalFadeStarted;
    private CueStartGate? _gate;
    private readonly CancellationTokenSource _cancellation = new();
    private int _preempted;
    private int _stopped;
    private int _disposed;

    public ImageCueSession(VideoFrame frame, IVideoOutputSession[] outputs, TimeSpan? duration,
        VideoScalingMode scaling,
        TimeSpan fadeIn = default, TimeSpan fadeOut = default)
    {
        _frame = frame;
        _outputs = outputs;
        _duration = duration;
        _scaling = scaling;
        // A negative fade-out is treated as zero, which turns off the natural fade at the end.
        _fadeOut = fadeOut > TimeSpan.Zero ? fadeOut : TimeSpan.Zero;
        _fade.SetFadeIn(fadeIn);
        // These handlers are removed again in DisposeAsync through Release.
        foreach (var output in _outputs) output.Preempted += OnOutputPreempted;
    }

    public TimeSpan? Duration => _duration;

    /// <summary>The still is already drawn before start; remember the gate so its fade-in stays aligned.</summary>
    public Task PrimeAsync(CueStartGate gate, CancellationToken cancellationToken)
    {
        _gate = gate;
        return gate.JoinAsync(cancellationToken);
    }

    public void SetTransitionFadeIn(TimeSpan duration) => _fade.SetFadeIn(duration);

    public async Task FadeOutAsync(TimeSpan duration, CancellationToken cancellationToken)
    {
        if (Volatile.Read(ref _stopped) != 0) return;
        await _fade.FadeOutAsync(_outputs, duration, () => Volatile.Read(ref _preempted) != 0, cancellationToken)
            .ConfigureAwait(false);
        // Stops presenting once the fade finishes, even if no duration was set.
        PanicStop();
    }

    /// <summary>A finite still stops after its configured display time; it never loops into black.</summary>
    public async Task PlayAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Either the caller's token or the session's own cancellation ends the loop.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cancellation.Token);
        var token = linked.Token;
        long started = System.Diagnostics.Stopwatch.GetTimestamp();
        try
        {
            while (true)
            {
                // Without a duration, the loop only ends by cancellation.
                if (_duration is { } limit &&
                    System.Diagnostics.Stopwatch.GetElapsedTime(started) >= limit) break;
                // Starts the closing fade once, when remaining time drops to the fade length; e.g.
                // 10 s shown with a 2 s fade begins fading at 8 s.
                if (!_naturalFadeStarted && _fadeOut > TimeSpan.Zero && _duration is { } dur &&
                    dur - System.Diagnostics.Stopwatch.GetElapsedTime(started) <= _fadeOut)
                {
                    _naturalFadeStarted = true;
                    _fade.StartFadeOut(_fadeOut);
                }
                // Fade time counts from the gate's release; an unprimed session uses zero.
                var opacity = _fade.Opacity(_gate?.SinceReleased ?? TimeSpan.Zero);
                foreach (var output in _outputs)
                {
                    // A failing output is skipped so the others keep showing the still.
                    try
                    {
                        output.ScalingMode = _scaling;
                        output.Opacity = opacity;
                        output.Present(_frame);
                    }
                    catch (Exception) { }
                }
                // While opacity is changing, the still is presented at the fade frame rate; at
                // full opacity a 250 ms refresh is enough.
                var delay = opacity < 1f ? VisualFade.FrameInterval : TimeSpan.FromMilliseconds(250);
                if (_duration is { } stopAt)
                {
                    var remaining = stopAt - System.Diagnostics.Stopwatch.GetElapsedTime(started);
                    if (remaining <= TimeSpan.Zero) break;
                    // Shortens the sleep so the loop wakes at the stop time or exactly when the
                    // fade must start; e.g. 2.1 s left, 2 s fade and a 250 ms delay give a 100 ms
                    // sleep.
                    if (remaining < delay) delay = remaining;
                    if (!_naturalFadeStarted && _fadeOut > TimeSpan.Zero)
                    {
                        var untilFade = remaining - _fadeOut;
                        if (untilFade > TimeSpan.Zero && untilFade < delay) delay = untilFade;
                    }
                }
                if (delay < TimeSpan.FromMilliseconds(1)) delay = TimeSpan.FromMilliseconds(1);
                // Cancellation without a preemption is not caught below and reaches the caller.
                await Task.Delay(delay, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (Volatile.Read(ref _preempted) != 0)
        {
            // The newer window owns the presentation; do not touch its surface.
        }
    }

    private void OnOutputPreempted(object? sender, EventArgs e)
    {
        Interlocked.Exchange(ref _preempted, 1);
        PanicStop();
    }

    public void PanicStop()
    {
        // Only the first stop cancels, so later calls and preemptions do nothing.
        if (Interlocked.Exchange(ref _stopped, 1) == 1) return;
        _cancellation.Cancel();
    }

    public ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return ValueTask.CompletedTask;
        // Read before PanicStop sets _stopped, so it is true only when the session was still live
        // at disposal.
        bool deferUntilPresentThreadIdle =
            Volatile.Read(ref _stopped) == 0 && Volatile.Read(ref _preempted) == 0;
        PanicStop();
        _outputs.Release(OnOutputPreempted, deferUntilPresentThreadIdle);
        _cancellation.Dispose();
        return ValueTask.CompletedTask;
    }
}
