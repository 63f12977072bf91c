/*
 * Keys that cues can be sorted by. JsonStringEnumConverter stores them as strings, so renaming a
 * member changes the stored text and stops older JSON from matching.
 */
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace AVCue.Core.Cues;

[JsonConverter(typeof(JsonStringEnumConverter<CueSortField>))]
public enum CueSortField
{
    [EnumMember(Value = "number")]
    Number,

    [EnumMember(Value = "type")]
    Type,

    [EnumMember(Value = "name")]
    Name,

    [EnumMember(Value = "preWait")]
    PreWait,

    [EnumMember(Value = "postWait")]
    PostWait,

    [EnumMember(Value = "continue")]
    Continue
}
