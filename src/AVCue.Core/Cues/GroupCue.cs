namespace AVCue.Core.Cues;

public sealed class GroupCue : Cue
{
    public override string TypeLabel => "Group";

    public List<Cue> Children { get; set; } = [];
}
