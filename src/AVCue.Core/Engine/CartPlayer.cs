using AVCue.Core.Cues;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace AVCue.Core.Engine;

/// <summary>
/// Plays cue trees outside the main sequence. It borrows the normal media source, but does not
/// own the sequence cursor. Simultaneous children are given one shared start gate.
/// </summary>
public sealed class CartPlayer : IAsyncDisposable
{
    private readonly IMediaSource _media;
    private readonly TimeProvider _time;
    private readonly ILogger<CartPlayer> _log;
    private readonly object _sync = new();
    private readonly Dictionary<Guid, CartPlayback> _active = new();

    public CartPlayer(IMediaSource media, TimeProvider? time = null, ILogger<CartPlayer>? logger = null)
    {
        _media = media ?? throw new ArgumentNullException(nameof(media));
        _time = time ?? TimeProvider.System;
        _log = logger ?? NullLogger<CartPlayer>.Instance;
    }

    /// <summary>
    /// Fired when a cue starts or finishes playing. The notification carries no handler
    /// arguments.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Starts the cue and returns immediately. Re-playing an active cue adds a second overlapping
    /// voice under the same id; the previous voice keeps playing until its media ends.
    /// </summary>
    public CartPlayback Play(Cue cue)
    {
        ArgumentNullException.ThrowIfNull(cue);
        var playback = new CartPlayback(cue);
        lock (_sync) _active[cue.Id] = playback;
        RaiseChanged();

        _ = Task.Run(() => RunAsync(playback));
        return playback;
    }

    public void Stop(Cue cue)
    {
        CartPlayback? playback;
        lock (_sync) _active.TryGetValue(cue.Id, out playback);
        playback?.Stop();
    }

    public void StopAll()
    {
        CartPlayback[] playbacks;
        lock (_sync) playbacks = [.. _active.Values];
        foreach (var playback in playbacks) playback.Stop();
    }

    public async ValueTask DisposeAsync()
    {
        CartPlayback[] playbacks;
        lock (_sync) playbacks = [.. _active.Values];
        StopAll();
        try
        {
            await Task.WhenAll(playbacks.Select(p => p.Completion)).WaitAsync(TimeSpan.FromSeconds(5))
                      .ConfigureAwait(false);
        }
        catch
        {
            // Owner disposal still proceeds.
        }
    }

    private async Task RunAsync(CartPlayback playback)
    {
        try
        {
            var gate = new CueStartGate(CueTree.CountMediaCues(playback.Cue), _time);
            await RunCueAsync(playback.Cue, gate, playback, playback.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The operator stopped the voice, or the player is disposing.
        }
        catch (Exception ex)
        {
            playback.Fail(ex);
            _log.LogError(ex, "Cart cue {Number} ({Name}) failed", playback.Cue.Number, playback.Cue.Name);
        }
        finally
        {
            Finish(playback);
        }
    }

    /// <summary>
    /// Runs one cart cue through to its PostWait: PreWait, the cue itself, then PostWait. A group
    /// decides how its children run from their own ContinueMode fields.
    /// </summary>
    private async Task RunCueAsync(Cue cue, CueStartGate? gate,
        CartPlayback playback, CancellationToken token)
    {
        // A delayed cue arms a gate of its own for whatever simultaneous run it leads.
        await DelayAsync(cue.PreWait, token).ConfigureAwait(false);
        var childGate = cue.PreWait > TimeSpan.Zero ? new CueStartGate(CueTree.CountImmediateMedia(cue), _time) : gate;

        switch (cue)
        {
            case GroupCue group: await RunGroupAsync(group, childGate, playback, token).ConfigureAwait(false); break;
            case WaitCue wait: await DelayAsync(wait.Duration, token).ConfigureAwait(false); break;

            // Go-to and section must not navigate the main sequence from a cart.
            case GotoCue:
            case SectionCue:
                break;

            case StopCue:
                StopAll();
                break;

            case VolumeCue volume:
                await ChangeVolumeAsync(volume, token).ConfigureAwait(false);
                break;

            default:
                await RunMediaAsync(cue, childGate, playback, token).ConfigureAwait(false);
                break;
        }

        await DelayAsync(cue.PostWait, token).ConfigureAwait(false);
    }

    private async Task RunGroupAsync(GroupCue group, CueStartGate? gate, CartPlayback playback,
        CancellationToken token)
    {
        var index = 0;
        var currentGate = gate;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            while (index < group.Children.Count)
            {
                var children = new List<Cue>();
                do
                {
                    children.Add(group.Children[index]);
                    index++;
                }
                while (index < group.Children.Count &&
                       children[^1].ContinueMode == ContinueMode.Simultaneous);

                currentGate ??= new CueStartGate(children.Sum(cue => CueTree.CountMediaCues(cue)), _time);
                // The first child to fail cancels its siblings at once, not after they end.
                await Task.WhenAll(children.Select(async cue =>
                {
                    try { await RunCueAsync(cue, currentGate, playback, linked.Token).ConfigureAwait(false); }
                    catch { linked.Cancel(); throw; }
                })).ConfigureAwait(false);
                currentGate = null;
            }
        }
        catch
        {
            linked.Cancel();
            throw;
        }
    }

    /// <summary>
    /// Applies the level change to every active cart voice whose cue number matches the target
    /// (trimmed, case-insensitive), then waits out the fade.
    /// </summary>
    private async Task ChangeVolumeAsync(VolumeCue volume, CancellationToken token)
    {
        CartPlayback[] targets;
        lock (_sync)
        {
            targets = _active.Values
                .Where(playback => string.Equals(playback.Cue.Number.Trim(), volume.TargetCueNumber.Trim(),
                    StringComparison.OrdinalIgnoreCase))
                .ToArray();
        }
        if (targets.Length == 0) return;
        var level = Math.Clamp(volume.Volume, 0d, 1d);
        foreach (var playback in targets) playback.ChangeVolume(level, volume.FadeDuration);
        if (volume.FadeDuration > TimeSpan.Zero)
            await DelayAsync(volume.FadeDuration, token).ConfigureAwait(false);
    }

    private async Task RunMediaAsync(Cue cue, CueStartGate? gate, CartPlayback playback,
        CancellationToken token)
    {
        IMediaSession? session = null;
        try
        {
            // Cart voices present independently of the sequence.
            session = await _media.OpenAsync(cue, TimeSpan.Zero, true, token).ConfigureAwait(false);
            playback.Register(session);
            await session.PrimeAsync(gate, token).ConfigureAwait(false);
            await session.PlayAsync(token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            gate?.Fail(ex);
            throw;
        }
        finally
        {
            if (session is not null)
            {
                playback.Unregister(session);
                await session.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    private void Finish(CartPlayback playback)
    {
        playback.Complete();
        lock (_sync)
        {
            if (_active.TryGetValue(playback.Cue.Id, out var active) && ReferenceEquals(active, playback))
                _active.Remove(playback.Cue.Id);
        }
        RaiseChanged();
    }

    private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);

    private static Task DelayAsync(TimeSpan delay, CancellationToken token) =>
        delay > TimeSpan.Zero ? Task.Delay(delay, token) : Task.CompletedTask;
}
