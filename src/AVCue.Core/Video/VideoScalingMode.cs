/*
 * Fit or crop choice for video, a separate type from ImageScaling, written to JSON as a string.
 */
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace AVCue.Core.Video;

[JsonConverter(typeof(JsonStringEnumConverter<VideoScalingMode>))]
public enum VideoScalingMode
{
    [EnumMember(Value = "fit")]
    Fit,

    [EnumMember(Value = "crop")]
    Crop
}
