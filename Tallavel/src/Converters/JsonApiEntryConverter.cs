/*
 * Newtonsoft.Json converter for JsonApiEntry that writes the object returned by ToJsonStruct
 * rather than the entry itself.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Tallavel.Utilities.JSON;

namespace Tallavel.Converters
{
    public class JsonApiEntryConverter : JsonConverter
    {
        public override Boolean CanConvert(Type objectType)
        {
            return objectType == typeof(JsonApiEntry);
        }

        public override Object ReadJson(JsonReader reader, Type objectType, Object existingValue, JsonSerializer serializer)
        {
            // Reading does not go through ToJsonStruct; the token is mapped onto JsonApiEntry
            // directly, without the passed serializer.
            return JToken.Load(reader).ToObject<JsonApiEntry>();
        }

        public override void WriteJson(JsonWriter writer, Object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, ((JsonApiEntry)value).ToJsonStruct());
        }
    }
}
