/*
 * Converts nullable dates between UTC text in JSON and local machine time in code. Reading parses
 * the text, marks it as UTC and shifts it to local time. Writing shifts the value back to UTC and
 * uses the round-trip format.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Globalization;

namespace Resto.Front.Api.MineNor.Converters
{
    public class UtcToLocalTimeConverter : JsonConverter<DateTime?>
    {
        public override DateTime? ReadJson(JsonReader reader, Type objectType, DateTime? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            // The parsed kind is forced to Utc, so text with no offset is taken as UTC. For
            // example, 2023-03-24T09:00:00 becomes 12:00 local on a UTC+3 machine.
            return DateTime.SpecifyKind(DateTime.Parse(reader.Value.ToString(), null, DateTimeStyles.RoundtripKind), DateTimeKind.Utc).ToLocalTime();
        }

        public override void WriteJson(JsonWriter writer, DateTime? value, JsonSerializer serializer)
        {
            if (value.HasValue)
                writer.WriteValue(value.Value.ToUniversalTime().ToString("o"));
            else
                writer.WriteNull();
        }
    }
}
