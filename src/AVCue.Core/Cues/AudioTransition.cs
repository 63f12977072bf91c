/*
 * Audio transition choices. JsonStringEnumConverter writes them to JSON as strings, so renaming a
 * member stops older JSON from matching.
 */
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace AVCue.Core.Cues;

[JsonConverter(typeof(JsonStringEnumConverter<AudioTransition>))]
public enum AudioTransition
{
    [EnumMember(Value = "followPicture")]
    FollowPicture,

    [EnumMember(Value = "crossFade")]
    CrossFade,

    [EnumMember(Value = "hardCut")]
    HardCut,

    [EnumMember(Value = "leavePlaying")]
    LeavePlaying
}
