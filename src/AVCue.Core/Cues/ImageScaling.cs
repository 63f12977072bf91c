/*
 * Fit or crop choice for images, written to JSON as a string rather than a number.
 */
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace AVCue.Core.Cues;

[JsonConverter(typeof(JsonStringEnumConverter<ImageScaling>))]
public enum ImageScaling
{
    [EnumMember(Value = "fit")]
    Fit,

    [EnumMember(Value = "crop")]
    Crop
}
