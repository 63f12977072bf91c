using AVCue.Core.Engine;

namespace AVCue.Media.Audio;

/// <summary>
/// Playback session for a cue that decodes on the given output devices. Each
/// output pairs a device with its provider, so the per-device mix formats the
/// router measured are honoured instead of being assumed.
/// </summary>
internal sealed class AudioCueSession : IMediaSession, IAsyncDisposable
{
    /// <summary>
    /// Each output pairs a device with the provider that feeds it. The session disposes only the
    /// providers; the devices stay with whoever opened them.
    /// </summary>
    private readonly (WasapiOutputDevice Device, CueAudioProvider Provider)[] _outputs;
    private readonly TimeSpan? _duration;
    /// <summary>
    /// Set once by PanicStop and never cleared. After that, Pause and Resume do nothing.
    /// </summary>
    private int _stopped;
    private int _paused;

    public AudioCueSession(
        (WasapiOutputDevice Device, CueAudioProvider Provider)[] outputs,
        TimeSpan? duration)
    {
        _outputs = outputs;
        _duration = duration;
    }

    public TimeSpan? Duration => _duration;

    // Devices play against one clock; the longest route wins so the cue's
    // progress never stalls while any route is still producing sound.
    public TimeSpan Position =>
        _outputs.Length == 0 ? TimeSpan.Zero : _outputs.Max(output => output.Provider.Position);
    public bool CanSeek => true;
    public bool CanPause => true;
    public bool CanChangeVolume => true;

    public void ChangeVolume(double gain, TimeSpan duration)
    {
        foreach (var output in _outputs)
        {
            output.Provider.ChangeVolume(gain, duration);
        }
    }

    public bool IsPaused => Volatile.Read(ref _paused) != 0;

    public void Pause()
    {
        if (Volatile.Read(ref _stopped) != 0)
        {
            return;
        }
        Volatile.Write(ref _paused, 1);
        foreach (var output in _outputs)
        {
            output.Provider.Pause();
        }
    }

    public void Resume()
    {
        if (Volatile.Read(ref _stopped) != 0)
        {
            return;
        }
        Volatile.Write(ref _paused, 0);
        foreach (var output in _outputs)
        {
            output.Provider.Resume();
        }
    }
    public void Seek(TimeSpan position)
    {
        foreach (var output in _outputs)
        {
            output.Provider.Seek(position);
        }
    }

    // Audio needs no consumer to start decoding: the devices pull the provider
    // themselves. It only waits on the shared start instant.
    public Task PrimeAsync(CueStartGate gate, CancellationToken cancellationToken) =>
        gate.JoinAsync(cancellationToken);

    // The incoming cue of a list transition declares its audible entrance.
    // Recorded on every route before playback begins; each route then rises
    // over the longer of this and its own fade-in.
    public void SetTransitionFadeIn(TimeSpan duration)
    {
        foreach (var output in _outputs)
        {
            output.Provider.SetTransitionFadeIn(duration);
        }
    }

    public async Task FadeOutAsync(TimeSpan duration, CancellationToken cancellationToken)
    {
        foreach (var output in _outputs)
        {
            output.Provider.FadeOut(duration);
        }
        if (duration > TimeSpan.Zero)
        {
            await Task.Delay(duration, cancellationToken).ConfigureAwait(false);
        }
        PanicStop();
    }

    public async Task PlayAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Holds only the outputs actually added to a device. If AddInput throws partway through,
        // the finally block detaches exactly those.
        var attached = new List<(WasapiOutputDevice Device, CueAudioProvider Provider)>(_outputs.Length);
        try
        {
            foreach (var output in _outputs)
            {
                output.Provider.Start();
                output.Device.AddInput(output.Provider);
                attached.Add(output);
            }

            // Completes once every route has ended, whether naturally or through Stop.
            // Cancellation abandons the wait, and the finally block then detaches the routes.
            await Task.WhenAll(_outputs.Select(o => o.Provider.Ended)).WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            foreach (var output in attached)
            {
                // A failed removal is swallowed so every attached route still gets its own removal
                // attempt.
                try
                {
                    output.Device.RemoveInput(output.Provider);
                }
                catch (Exception)
                {
                }
            }
        }
    }

    public void PanicStop()
    {
        // FadeOutAsync and DisposeAsync can both reach here, and only the first call does the
        // work.
        if (Interlocked.Exchange(ref _stopped, 1) == 1)
        {
            return;
        }
        foreach (var output in _outputs)
        {
            try
            {
                output.Device.RemoveInput(output.Provider);
            }
            catch (Exception)
            {
            }
            // Stop completes the provider's Ended, which releases a PlayAsync that is waiting on
            // it.
            output.Provider.Stop();
        }
    }

    public ValueTask DisposeAsync()
    {
        // Each provider is detached from its device and stopped before its reader is disposed
        // below.
        PanicStop();
        foreach (var output in _outputs)
        {
            output.Provider.Dispose();
        }
        return ValueTask.CompletedTask;
    }
}
