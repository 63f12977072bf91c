using System.Diagnostics;
using AVCue.Core.Engine;
using AVCue.Core.Video;

namespace AVCue.Media.Video;

/// <summary>
/// Plays one decoder's frames onto every output the cue targets. Frames are stamped from the in
/// point and shown when the clock reaches them: the audio's playback position when the video has
/// sound, otherwise a stopwatch that leaves out paused time. Positions are absolute file times.
/// </summary>
internal sealed class VideoCueSession : IMediaSession
{
    private readonly FfmpegVideoDecoder _decoder;
    private readonly IVideoOutputSession[] _outputs;
    private readonly TimeSpan? _duration;
    private readonly IVideoAudioOutput? _audio;
    private readonly bool _holdLastFrame;
    private readonly TimeSpan _startAt;
    private readonly TimeSpan _sectionEnd;
    private readonly VisualFade _fade = new();
    private readonly Stopwatch _stopwatch = new();
    private readonly object _sync = new();
    private CueStartGate? _gate;
    /// <summary>
    /// The frame taken while priming, shown first by PlayAsync.
    /// </summary>
    private VideoFrame? _firstFrame;
    private bool _decoderStarted;
    private bool _paused;
    // Section time at the last anchor, and the clock reading it was taken at. Seek re-anchors.
    private TimeSpan _anchorSection;
    private TimeSpan _anchorClock;
    private int _seekGeneration;
    private readonly CancellationTokenSource _cancellation = new();
    private int _preempted;
    private int _stopped;
    private int _disposed;

    public VideoCueSession(FfmpegVideoDecoder decoder, IVideoOutputSession[] outputs, TimeSpan? duration,
        IVideoAudioOutput? audio, TimeSpan fadeIn, bool holdLastFrame, TimeSpan startAt, TimeSpan sectionEnd)
    {
        _decoder = decoder;
        _outputs = outputs;
        _duration = duration;
        _audio = audio;
        _holdLastFrame = holdLastFrame;
        _startAt = startAt;
        _sectionEnd = sectionEnd;
        _fade.SetFadeIn(fadeIn);
        foreach (var output in _outputs) output.Preempted += OnOutputPreempted;
    }

    public TimeSpan? Duration => _duration;
    public bool HasAudio => _audio is not null;
    public bool CanPause => true;
    public bool CanSeek => _decoder.CanSeek;
    public bool CanChangeVolume => _audio is not null;

    public bool IsPaused
    {
        get { lock (_sync) return _paused; }
    }

    /// <summary>The file time on screen; a looping cue wraps within its section.</summary>
    public TimeSpan Position
    {
        get
        {
            lock (_sync)
            {
                var played = ElapsedLocked();
                // With a section of zero or negative length, no wrapping or capping is applied.
                var length = _sectionEnd - _startAt;
                if (length > TimeSpan.Zero)
                {
                    // A looping cue wraps. Starting at 10 s with the end at 40 s, 75 s played
                    // shows 25 s. A finite cue stops at the section end.
                    played = _duration is null
                        ? TimeSpan.FromTicks(played.Ticks % length.Ticks)
                        : played < length ? played : length;
                }
                return _startAt + played;
            }
        }
    }

    /// <summary>Starts decoding and waits for the first frame, so the gate opens on a picture that is ready.</summary>
    public async Task PrimeAsync(CueStartGate gate, CancellationToken cancellationToken)
    {
        _gate = gate;
        lock (_sync)
        {
            // The decoder is started only once, even if priming runs twice.
            if (!_decoderStarted)
            {
                _decoderStarted = true;
                _decoder.Start();
            }
        }

        if (_firstFrame is null)
        {
            // The blocking take runs off the caller's thread. Null means the queue completed with
            // no frame.
            _firstFrame = await Task.Run(
                () => _decoder.Frames.TryTake(out VideoFrame? frame, Timeout.Infinite, cancellationToken) ? frame : null,
                cancellationToken).ConfigureAwait(false);
            if (_firstFrame is null)
            {
                Exception? failure = _decoder.Failure;
                throw failure is not null
                    ? new InvalidOperationException("Video decoding failed.", failure)
                    : new InvalidOperationException("The video file produced no frame.");
            }
        }

        // The gate is joined only once a picture is ready.
        await gate.JoinAsync(cancellationToken).ConfigureAwait(false);
    }

    public void SetTransitionFadeIn(TimeSpan duration)
    {
        _fade.SetFadeIn(duration);
        _audio?.SetTransitionFadeIn(duration);
    }

    public void FadeOutAudio(TimeSpan duration) => _audio?.FadeOut(duration);

    public void ChangeVolume(double gain, TimeSpan duration) => _audio?.ChangeVolume(gain, duration);

    public async Task FadeOutAsync(TimeSpan duration, CancellationToken cancellationToken)
    {
        if (Volatile.Read(ref _stopped) != 0) return;
        _audio?.FadeOut(duration);
        await _fade.FadeOutAsync(_outputs, duration, () => Volatile.Read(ref _preempted) != 0, cancellationToken)
            .ConfigureAwait(false);
        PanicStop();
    }

    /// <summary>
    /// Shows each frame once the clock reaches it, dropping frames the clock has already passed,
    /// until the section's duration; a held cue keeps its last frame up until stopped.
    /// </summary>
    public async Task PlayAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cancellation.Token);
        var token = linked.Token;
        VideoFrame? pending = _firstFrame;
        bool showNext = false;
        int seen;
        // Audio, stopwatch and anchor change together under the lock, so Position never sees a
        // mix.
        lock (_sync)
        {
            seen = _seekGeneration;
            _audio?.Start();
            _stopwatch.Restart();
            _anchorClock = ClockLocked();
        }

        // No opacity equals -1, so the first pass always applies one.
        float applied = -1f;
        try
        {
            while (true)
            {
                VideoFrame? due = null;
                TimeSpan elapsed;
                bool paused;
                bool ended;
                lock (_sync)
                {
                    elapsed = ElapsedLocked();
                    paused = _paused;
                    if (seen != _seekGeneration)
                    {
                        // Queued frames belong to the old position: show the first new one at once.
                        seen = _seekGeneration;
                        pending = null;
                        showNext = true;
                    }
                    pending ??= _decoder.Frames.TryTake(out VideoFrame? next) ? next : null;
                    // Every frame already due is taken, and only the last is shown. After a seek,
                    // the first new frame is shown whatever its stamp.
                    while (pending is not null && (showNext || pending.Timestamp <= elapsed))
                    {
                        due = pending;
                        showNext = false;
                        pending = _decoder.Frames.TryTake(out VideoFrame? following) ? following : null;
                    }
                    // Playback has run out only when nothing is pending and the decoder has
                    // finished.
                    ended = pending is null && _decoder.Frames.IsCompleted;
                }

                var opacity = _fade.Opacity(_gate?.SinceReleased ?? TimeSpan.Zero);
                if (due is not null)
                {
                    foreach (var output in _outputs)
                    {
                        try
                        {
                            output.Opacity = opacity;
                            output.Present(due);
                        }
                        catch (Exception) { }
                    }
                }
                else if (opacity != applied)
                {
                    _outputs.ApplyOpacity(opacity);
                }
                applied = opacity;

                // A held cue never leaves this loop; only cancellation ends it. Otherwise the
                // duration decides, or the end of decoding when there is none.
                if (!_holdLastFrame &&
                    (_duration is { } limit ? elapsed >= limit : ended)) break;

                // The loop waits until the next frame is due, but at most one fade step, so fades,
                // pauses and seeks are noticed. If the next frame is 40 ms away, it still wakes
                // after 16 ms.
                var delay = pending is null || paused ? VisualFade.FrameInterval : pending.Timestamp - elapsed;
                if (delay > VisualFade.FrameInterval) delay = VisualFade.FrameInterval;
                if (delay < TimeSpan.FromMilliseconds(1)) delay = TimeSpan.FromMilliseconds(1);
                await Task.Delay(delay, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (Volatile.Read(ref _preempted) != 0)
        {
            // The newer window owns the presentation; do not touch its surface.
        }
    }

    public void Pause()
    {
        if (Volatile.Read(ref _stopped) != 0) return;
        lock (_sync)
        {
            _paused = true;
            _audio?.Pause();
            // Without audio, the stopped stopwatch keeps paused time out of the clock.
            _stopwatch.Stop();
        }
    }

    public void Resume()
    {
        if (Volatile.Read(ref _stopped) != 0) return;
        lock (_sync)
        {
            _paused = false;
            _audio?.Resume();
            _stopwatch.Start();
        }
    }

    /// <summary>Moves to a file time within the section; the clock carries on from there.</summary>
    public void Seek(TimeSpan position)
    {
        if (Volatile.Read(ref _stopped) != 0) return;
        var target = position < _startAt ? _startAt : position > _sectionEnd ? _sectionEnd : position;
        lock (_sync)
        {
            // If the decoder refuses, the position and clock stay as they were.
            if (!_decoder.Seek(target)) return;
            _audio?.Seek(target);
            // After this, elapsed equals target − start plus the clock's progress from now.
            _anchorClock = ClockLocked();
            _anchorSection = target - _startAt;
            // The bump makes the play loop drop frames queued for the old position.
            _seekGeneration++;
        }
    }

    /// <summary>Section time played: the clock's progress since the last anchor.</summary>
    private TimeSpan ElapsedLocked() => _anchorSection + (ClockLocked() - _anchorClock);

    private TimeSpan ClockLocked() => _audio?.Position ?? _stopwatch.Elapsed;

    private void OnOutputPreempted(object? sender, EventArgs e)
    {
        Interlocked.Exchange(ref _preempted, 1);
        PanicStop();
    }

    public void PanicStop()
    {
        if (Interlocked.Exchange(ref _stopped, 1) == 1) return;
        _cancellation.Cancel();
        _audio?.Stop();
    }

    public ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return ValueTask.CompletedTask;
        // This must be read before PanicStop sets _stopped, or it would always be false.
        bool deferUntilPresentThreadIdle =
            Volatile.Read(ref _stopped) == 0 && Volatile.Read(ref _preempted) == 0;
        PanicStop();
        _outputs.Release(OnOutputPreempted, deferUntilPresentThreadIdle);
        _cancellation.Dispose();
        // Outputs are released before the audio and decoder are disposed.
        _audio?.Dispose();
        _decoder.Dispose();
        return ValueTask.CompletedTask;
    }
}
