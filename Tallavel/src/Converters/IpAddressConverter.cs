/*
 * Newtonsoft.Json converter that writes IPAddress values as their text form and parses that text
 * back when reading.
 */
using System;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Tallavel.Converters
{
    public class IpAddressConverter : JsonConverter
    {
        public override Boolean CanConvert(Type objectType)
        {
            return objectType == typeof(IPAddress);
        }

        public override Object ReadJson(JsonReader reader, Type objectType, Object existingValue, JsonSerializer serializer)
        {
            // IPAddress.Parse throws on malformed text or a JSON null string, failing the whole
            // deserialization.
            return IPAddress.Parse(JToken.Load(reader).ToObject<String>());
        }

        public override void WriteJson(JsonWriter writer, Object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, ((IPAddress)value).ToString());
        }
    }
}
