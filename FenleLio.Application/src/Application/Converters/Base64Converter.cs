/*
 * JSON converter that decodes a Base64 string token into a byte array on read and encodes a byte
 * array back to a Base64 string on write. It is attached per property through the JsonConverter
 * attribute, as on PublishedAppDto.Icon.
 */
using Application.Helpers;
using Newtonsoft.Json;
using System;

namespace Application.Converters
{
    internal class Base64Converter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(string);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null gives no bytes. Invalid Base64 throws a FormatException.
            if (reader.TokenType == JsonToken.Null)
                return null;
            return Convert.FromBase64String(reader.Value.ToString());
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // The inverse of ReadJson: the bytes go out as a single Base64 string token.
            writer.WriteValue(Convert.ToBase64String((byte[])value));
        }
    }
}
