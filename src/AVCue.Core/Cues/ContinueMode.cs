/*
 * Continue modes, stored in JSON as strings by JsonStringEnumConverter, so member names are part
 * of the saved format.
 */
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace AVCue.Core.Cues;

[JsonConverter(typeof(JsonStringEnumConverter<ContinueMode>))]
public enum ContinueMode
{
    [EnumMember(Value = "manual")]
    Manual,

    [EnumMember(Value = "auto")]
    Auto,

    [EnumMember(Value = "simultaneous")]
    Simultaneous
}
