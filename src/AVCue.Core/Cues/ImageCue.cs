namespace AVCue.Core.Cues;

public sealed class ImageCue : Cue, IDisplayCue
{
    public override string TypeLabel => "Image";

    public string FilePath { get; set; } = string.Empty;

    public List<string> DisplayIds { get; set; } = [];

    public TimeSpan Duration { get; set; } = TimeSpan.FromSeconds(5);

    public bool HoldUntilNextGo { get; set; }

    public TimeSpan FadeIn { get; set; } = TimeSpan.Zero;

    public TimeSpan FadeOut { get; set; } = TimeSpan.Zero;

    public ImageScaling Scaling { get; set; }
}
