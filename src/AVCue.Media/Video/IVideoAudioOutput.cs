namespace AVCue.Media.Video;

/// <summary>
/// The small audio surface video needs. <see cref="NAudioAudioSession"/> implements it for files;
/// <see cref="ExternalVideoAudioOutput"/> covers tracks routed through ProAudio or a Core Audio device.
/// </summary>
internal interface IVideoAudioOutput : IDisposable
{
    void Start();
    void Stop();
    void SetTransitionFadeIn(TimeSpan duration);
    void FadeOut(TimeSpan duration);
    TimeSpan Position { get; }
    void ChangeVolume(double gain, TimeSpan duration) { }
    void Pause() { }
    void Resume() { }
    void Seek(TimeSpan position) { }
}
