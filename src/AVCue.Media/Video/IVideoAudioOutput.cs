namespace AVCue.Media.Video;

/// <summary>
/// The small audio surface video needs. <see cref="Audio.VideoAudioOutput"/> implements it, playing
/// the video file's own audio on one or more WASAPI output devices.
/// </summary>
internal interface IVideoAudioOutput : IDisposable
{
    void Start();
    void Stop();
    void SetTransitionFadeIn(TimeSpan duration);
    void FadeOut(TimeSpan duration);
    TimeSpan Position { get; }
    /// <summary>
    /// These default to doing nothing, so an output without volume, pause or seek ignores those
    /// calls.
    /// </summary>
    void ChangeVolume(double gain, TimeSpan duration) { }
    void Pause() { }
    void Resume() { }
    void Seek(TimeSpan position) { }
}
