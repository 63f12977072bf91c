namespace AVCue.Core.Cues;

public sealed class VideoCue : Cue, IDisplayCue
{
    public override string TypeLabel => "Video";

    public string FilePath { get; set; } = string.Empty;

    public List<string> DisplayIds { get; set; } = [];

    public bool MuteAudio { get; set; }

    public double Volume { get; set; } = 1;

    public string AudioDeviceId { get; set; } = string.Empty;

    public List<AudioRoute> Routes { get; set; } = [];

    public bool Loop { get; set; }

    public TimeSpan? EndAt { get; set; }

    public TimeSpan FadeIn { get; set; } = TimeSpan.Zero;

    public TimeSpan FadeOut { get; set; } = TimeSpan.Zero;

    public TimeSpan StartAt { get; set; } = TimeSpan.Zero;

    public bool HoldLastFrame { get; set; }
}
