using AVCue.Core.Cues;

namespace AVCue.Core.Engine;

public interface IMediaSource
{
    Task<IMediaSession> OpenAsync(Cue cue, CancellationToken cancellationToken);

    /// <summary>
    /// Opens a cue that enters via a crossfade of the given duration. By default this behaves
    /// as a plain open.
    /// </summary>
    Task<IMediaSession> OpenAsync(Cue cue, TimeSpan crossFadeDuration, CancellationToken cancellationToken) =>
        OpenAsync(cue, cancellationToken);

    Task<IMediaSession> OpenAsync(Cue cue, TimeSpan crossFadeDuration, bool isOverride, CancellationToken cancellationToken) =>
        OpenAsync(cue, crossFadeDuration, cancellationToken);
}
