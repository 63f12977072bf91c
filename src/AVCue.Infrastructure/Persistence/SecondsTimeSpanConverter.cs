/*
 * Stores a TimeSpan in JSON as a count of seconds. Reading accepts either a JSON number or a
 * string holding a number in invariant-culture form, and anything else throws JsonException.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AVCue.Infrastructure.Persistence;

public sealed class SecondsTimeSpanConverter : JsonConverter<TimeSpan>
{
    public override TimeSpan Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Number)
        {
            return TimeSpan.FromSeconds(reader.GetDouble());
        }

        if (reader.TokenType == JsonTokenType.String && double.TryParse(reader.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
        {
            return TimeSpan.FromSeconds(seconds);
        }

        throw new JsonException($"Expected a duration in seconds, found {reader.TokenType}.");
    }

    public override void Write(Utf8JsonWriter writer, TimeSpan value, JsonSerializerOptions options)
    {
        // The value is rounded to three decimals, so 1.23456 seconds is written as 1.235 and
        // sub-millisecond precision is lost on a round trip.
        writer.WriteNumberValue(Math.Round(value.TotalSeconds, 3));
    }
}
