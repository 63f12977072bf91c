namespace AVCue.Core.Cues;

public sealed class StopCue : Cue
{
    public override string TypeLabel => "Stop";

    public string TargetCueNumber { get; set; } = string.Empty;

    public string? TargetCueListId { get; set; }
}
