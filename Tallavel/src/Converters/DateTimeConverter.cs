/*
 * Newtonsoft.Json converter for DateTime: reads use the token's normal DateTime conversion, writes
 * emit a fixed-pattern text string.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Tallavel.Converters
{
    public class DateTimeConverter : JsonConverter
    {
        public override Boolean CanConvert(Type objectType)
        {
            return objectType == typeof(DateTime);
        }

        public override Object ReadJson(JsonReader reader, Type objectType, Object existingValue, JsonSerializer serializer)
        {
            return JToken.Load(reader).ToObject<DateTime>();
        }

        public override void WriteJson(JsonWriter writer, Object value, JsonSerializer serializer)
        {
            // The pattern has no offset or fraction, so sub-second precision and time zone are not
            // written.
            serializer.Serialize(writer, ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss"));
        }
    }
}
