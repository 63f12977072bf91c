using System.Text.Json.Serialization;

namespace AVCue.Core.Cues;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(AudioCue), "audio")]
[JsonDerivedType(typeof(VideoCue), "video")]
[JsonDerivedType(typeof(ImageCue), "image")]
[JsonDerivedType(typeof(GroupCue), "group")]
[JsonDerivedType(typeof(WaitCue), "wait")]
[JsonDerivedType(typeof(StopCue), "stop")]
[JsonDerivedType(typeof(VolumeCue), "volume")]
[JsonDerivedType(typeof(GotoCue), "goto")]
[JsonDerivedType(typeof(SectionCue), "section")]
public abstract class Cue
{
    [JsonIgnore]
    public abstract string TypeLabel { get; }

    public Guid Id { get; set; } = Guid.NewGuid();

    public string Number { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public TimeSpan PreWait { get; set; } = TimeSpan.Zero;

    public TimeSpan PostWait { get; set; } = TimeSpan.Zero;

    public ContinueMode ContinueMode { get; set; }

    public string Notes { get; set; } = string.Empty;

    public CueTransition Transition { get; set; }

    public AudioTransition AudioTransition { get; set; }

    public TimeSpan TransitionDuration { get; set; } = TimeSpan.FromSeconds(1);

    public string OverrideKey { get; set; } = string.Empty;

    public string OscId { get; set; } = string.Empty;
}
