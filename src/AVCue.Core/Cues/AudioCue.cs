namespace AVCue.Core.Cues;

public sealed class AudioCue : Cue
{
    public override string TypeLabel => "Audio";

    public string FilePath { get; set; } = string.Empty;

    public double Volume { get; set; } = 1;

    public bool Muted { get; set; }

    public bool Loop { get; set; }

    public TimeSpan? EndAt { get; set; }

    public List<AudioRoute> Routes { get; set; } = [];

    public TimeSpan FadeIn { get; set; } = TimeSpan.Zero;

    public TimeSpan FadeOut { get; set; } = TimeSpan.Zero;

    public TimeSpan StartAt { get; set; } = TimeSpan.Zero;
}
