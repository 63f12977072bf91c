namespace AVCue.Core.Cues;

public sealed class VolumeCue : Cue
{
    public override string TypeLabel => "Volume";

    public string TargetCueNumber { get; set; } = string.Empty;

    public double Volume { get; set; } = 1;

    public TimeSpan FadeDuration { get; set; } = TimeSpan.Zero;
}
