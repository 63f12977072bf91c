/*
 * Tracks the media sessions that back one playing cue and lets callers read position, seek, change
 * volume or stop them as a group. Sessions join and leave through Register and Unregister under a
 * shared lock, and every bulk operation works on a snapshot taken under that lock. Stop runs once:
 * it either panic-stops all sessions or fades them out, then cancels Token. IsPlaying and
 * Completion change only when Complete is called, not when Stop is.
 */
using AVCue.Core.Cues;

namespace AVCue.Core.Engine;

public sealed class CartPlayback
{
    /// <summary>
    /// Set to 1 once by Stop; Register reads it under the lock so a session arriving after Stop is
    /// panic-stopped rather than added.
    /// </summary>
    private int _stopped;
    private readonly object _sync = new();
    private readonly List<IMediaSession> _sessions = [];
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Asynchronous continuations keep awaiters of Completion from running inline on the thread
    /// that calls Complete.
    /// </summary>
    private readonly TaskCompletionSource _completion = new(
        TaskCreationOptions.RunContinuationsAsynchronously);

    internal CartPlayback(Cue cue)
    {
        Cue = cue ?? throw new ArgumentNullException(nameof(cue));
    }

    public Cue Cue { get; }
    public bool IsPlaying => !_completion.Task.IsCompleted;
    public string? Error { get; private set; }
    public Task Completion => _completion.Task;

    /// <summary>
    /// The furthest playback position among the live sessions backing this cue,
    /// or <c>null</c> once the cue has nothing left actually running.
    /// </summary>
    public TimeSpan? Position
    {
        get
        {
            lock (_sync)
            {
                // An empty list gives null instead of letting Max throw.
                return _sessions.Count == 0
                    ? null
                    : _sessions.Max(session => session.Position);
            }
        }
    }

    /// <summary>
    /// Whether any session backing this cue supports seeking.
    /// </summary>
    public bool CanSeek
    {
        get
        {
            lock (_sync)
            {
                return _sessions.Any(session => session.CanSeek);
            }
        }
    }

    public void ChangeVolume(double gain, TimeSpan duration)
    {
        IMediaSession[] sessions;
        lock (_sync)
        {
            // The copy lets session calls run outside the lock, and the catch below lets one
            // failing session leave the others unaffected.
            sessions = [.. _sessions];
        }
        foreach (var session in sessions)
        {
            try { session.ChangeVolume(gain, duration); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Seeks every session backing this cue to <paramref name="position"/>.
    /// A session that fails to seek is skipped.
    /// </summary>
    public void Seek(TimeSpan position)
    {
        IMediaSession[] sessions;
        lock (_sync)
        {
            sessions = [.. _sessions];
        }
        foreach (var session in sessions)
        {
            try { session.Seek(position); } catch (Exception) { }
        }
    }

    internal CancellationToken Token => _cancellation.Token;

    public void Stop()
    {
        // Only the first caller gets past this, so a second Stop cannot restart a fade.
        if (Interlocked.Exchange(ref _stopped, 1) == 1)
        {
            return;
        }

        var fadeOut = FadeOutFor(Cue);
        if (fadeOut <= TimeSpan.Zero)
        {
            StopImmediately();
            return;
        }

        // Not awaited, so Stop returns while the fade is still running.
        _ = FadeAndStopAsync(fadeOut);
    }

    private async Task FadeAndStopAsync(TimeSpan duration)
    {
        IMediaSession[] sessions;
        lock (_sync)
        {
            sessions = [.. _sessions];
        }
        try
        {
            await Task.WhenAll(sessions.Select(
                session => session.FadeOutAsync(duration, CancellationToken.None)))
                .ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
        // Reached whether the fades finished or threw, so Token is always cancelled after a faded
        // stop.
        _cancellation.Cancel();
    }

    private void StopImmediately()
    {
        IMediaSession[] sessions;
        lock (_sync)
        {
            sessions = [.. _sessions];
        }
        foreach (var session in sessions)
        {
            try { session.PanicStop(); } catch (Exception) { }
        }
        _cancellation.Cancel();
    }

    /// <summary>
    /// A group uses its longest child fade, recursively; children with 2s and 5s give 5s, while an
    /// empty group or other cue type gives zero and an immediate stop.
    /// </summary>
    private static TimeSpan FadeOutFor(Cue cue) => cue switch
    {
        AudioCue a => a.FadeOut,
        VideoCue v => v.FadeOut,
        ImageCue i => i.FadeOut,
        GroupCue g when g.Children.Count > 0 => g.Children.Max(FadeOutFor),
        _ => TimeSpan.Zero
    };

    internal void Register(IMediaSession session)
    {
        lock (_sync)
        {
            if (_stopped != 0)
            {
                try { session.PanicStop(); } catch (Exception) { }
                return;
            }
            _sessions.Add(session);
        }
    }

    internal void Unregister(IMediaSession session)
    {
        lock (_sync)
        {
            _sessions.Remove(session);
        }
    }

    internal void Fail(Exception error)
    {
        Error = error.Message;
    }

    /// <summary>
    /// TrySetResult makes repeated calls harmless.
    /// </summary>
    internal void Complete() => _completion.TrySetResult();
}
