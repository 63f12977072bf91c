namespace AVCue.Core.Cues;

public sealed class SectionCue : Cue
{
    public override string TypeLabel => "Section";
}
