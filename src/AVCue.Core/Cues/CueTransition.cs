/*
 * Cue transition choices, kept separate from AudioTransition and written to JSON as strings, so
 * member names matter.
 */
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace AVCue.Core.Cues;

[JsonConverter(typeof(JsonStringEnumConverter<CueTransition>))]
public enum CueTransition
{
    [EnumMember(Value = "hardCut")]
    HardCut,

    [EnumMember(Value = "fadeOutIn")]
    FadeOutIn,

    [EnumMember(Value = "crossFade")]
    CrossFade,

    [EnumMember(Value = "leavePlaying")]
    LeavePlaying
}
