namespace AVCue.Core.Cues;

public sealed class WaitCue : Cue
{
    public override string TypeLabel => "Wait";

    public TimeSpan Duration { get; set; } = TimeSpan.FromSeconds(1);
}
