namespace AVCue.Core.Cues;

public sealed class GotoCue : Cue
{
    public override string TypeLabel => "Go-to";

    public string TargetCueNumber { get; set; } = string.Empty;
}
