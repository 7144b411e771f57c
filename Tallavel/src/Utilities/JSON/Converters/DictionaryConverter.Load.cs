using System;
using System.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Tallavel.Utilities.JSON.Converters
{
    public partial class DictionaryConverter
    {
        /// <summary>
        /// Fills <paramref name="target"/> from a JSON object: each property name becomes a key of
        /// <paramref name="keyType"/> (a string or an enum name) and its value a <paramref name="valueType"/>.
        /// </summary>
        private static void LoadDictionaryFromJsonObject(JToken token, IDictionary target, Type keyType, Type valueType, JsonSerializer serializer)
        {
            var jsonObject = token as JObject;
            if (jsonObject == null)
            {
                return;
            }

            foreach (var property in jsonObject.Properties())
            {
                object key = keyType.IsEnum ? Enum.Parse(keyType, property.Name, true) : property.Name;
                target[key] = property.Value.Type == JTokenType.Null ? null : property.Value.ToObject(valueType, serializer);
            }
        }
    }
}
