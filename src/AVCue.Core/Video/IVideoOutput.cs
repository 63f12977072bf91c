namespace AVCue.Core.Video;

/// <summary>
/// A destination on a particular display. Opening a session acquires that display.
/// </summary>
public interface IVideoOutput
{
    /// <summary>The id of the display this output belongs to, matching <see cref="DisplayInfo.Id"/>.</summary>
    string DisplayId { get; }

    /// <summary>Opens a session on the display with no fade-in (the classic instant cut).</summary>
    IVideoOutputSession OpenSession();

    /// <summary>
    /// Opens a session on the display with the given fade-in duration, and marks whether it
    /// is an override part. By default the override flag is ignored.
    /// </summary>
    IVideoOutputSession OpenSession(TimeSpan crossFadeDuration, bool isOverride)
        => OpenSession(crossFadeDuration);

    /// <summary>
    /// Both fade overloads fall through to here by default. An output that overrides only the
    /// parameterless OpenSession drops the duration and override flag, so every open is an instant
    /// cut.
    /// </summary>
    IVideoOutputSession OpenSession(TimeSpan crossFadeDuration) => OpenSession();
}

/// <summary>
/// One cue's hold on a display. Frames are fed through <see cref="Present"/>.
/// </summary>
public interface IVideoOutputSession : IDisposable
{
    event EventHandler? Preempted;

    void Present(VideoFrame frame);

    VideoScalingMode ScalingMode { get; set; }

    /// <summary>
    /// The effective opacity (0..1) the session renders the cue at. Not all backends honour
    /// it; the default getter returns 1 and the default setter ignores writes.
    /// </summary>
    float Opacity { get => 1f; set { } }

    /// <summary>Drops the held frame, leaving the display in its own colour.</summary>
    void Clear();

    /// <summary>
    /// Kicks off the disposal. By default this simply disposes synchronously.
    /// </summary>
    void DisposeDeferred() => Dispose();

    /// <summary>
    /// Repaints the last ingested frame without ingesting a new one. By default this does nothing.
    /// </summary>
    void Refresh() { }
}
