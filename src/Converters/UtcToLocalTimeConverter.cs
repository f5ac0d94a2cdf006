/*
 * Converts nullable DateTime values for Json.NET. Writing emits a UTC round-trip ISO 8601 string,
 * and reading parses the text and returns it as local time. A null value passes through as JSON
 * null in both directions.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace Resto.Front.Api.MineNor.Converters
{
    public class UtcToLocalTimeConverter : JsonConverter<DateTime?>
    {
        public override void WriteJson(JsonWriter writer, DateTime? value, JsonSerializer serializer)
        {
            if (value.HasValue)
                writer.WriteValue(value.Value.ToUniversalTime().ToString("o"));
            else
                writer.WriteNull();
        }

        public override DateTime? ReadJson(JsonReader reader, Type objectType, DateTime? existingValue,
            bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;

            // SpecifyKind relabels whatever Parse returned as UTC without shifting its clock
            // value, so a zone-less string such as 12:00 is taken as 12:00 UTC and then moved into
            // the machine's local zone.
            return DateTime.SpecifyKind(DateTime.Parse(reader.Value.ToString(), null,
                DateTimeStyles.RoundtripKind), DateTimeKind.Utc).ToLocalTime();
        }
    }
}
