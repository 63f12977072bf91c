namespace AVCue.Core.Engine;

public interface IMediaSession : IAsyncDisposable
{
    TimeSpan? Duration { get; }

    Task PrimeAsync(CueStartGate gate, CancellationToken cancellationToken);

    Task PlayAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Whether this session has an audio stream to play, independent of whether that audio has
    /// been opened yet.
    /// </summary>
    bool HasAudio => false;

    /// <summary>
    /// Whether <see cref="Pause"/> and <see cref="Resume"/> are supported by this session.
    /// </summary>
    bool CanPause => false;

    /// <summary>Whether this media is currently paused.</summary>
    bool IsPaused => false;

    /// <summary>Pauses playback without discarding position.</summary>
    void Pause()
    {
    }

    /// <summary>Resumes after a pause from the paused position.</summary>
    void Resume()
    {
    }

    /// <summary>Current playback position; zero for sessions that track none.</summary>
    TimeSpan Position => TimeSpan.Zero;

    void PanicStop();

    /// <summary>
    /// Whether <see cref="Seek"/> is supported by this session.
    /// </summary>
    bool CanSeek => false;

    /// <summary>
    /// Moves playback to <paramref name="position"/>.
    /// </summary>
    void Seek(TimeSpan position)
    {
    }

    async Task FadeOutAsync(TimeSpan duration, CancellationToken cancellationToken)
    {
        if (duration > TimeSpan.Zero)
        {
            await Task.Delay(duration, cancellationToken).ConfigureAwait(false);
        }

        PanicStop();
    }

    void SetTransitionFadeIn(TimeSpan duration)
    {
    }

    void FadeOutAudio(TimeSpan duration)
    {
    }

    bool CanChangeVolume => false;

    void ChangeVolume(double gain, TimeSpan duration)
    {
    }
}
