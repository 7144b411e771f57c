/*
 * Newtonsoft.Json converter for dictionary types whose generic key is a string or an enum, plus
 * non-generic dictionary types. Reading loads a JSON object into a new generic dictionary built
 * from the resolved key and value types; writing emits any IDictionary as a JSON object keyed by
 * each key's ToString. The key and value types found by reflection are cached per requested type
 * in a static concurrent map that both CanConvert and ReadJson use.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;

namespace Tallavel.Utilities.JSON.Converters
{
    public partial class DictionaryConverter : JsonConverter
    {
        /// <summary>
        /// Maps each requested type to its key and value types. ReadJson fills it, and CanConvert
        /// accepts any type already in it.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, Tuple<Type, Type>> _resolvedTypes = new ConcurrentDictionary<Type, Tuple<Type, Type>>();

        public override bool CanConvert(Type objectType)
        {
            if (_resolvedTypes.ContainsKey(objectType))
            {
                return true;
            }
            var result = ReflectionUtility.IsDictionaryType(objectType, false);
            // The key check applies only to generic types: Dictionary<int, string> is rejected,
            // while Dictionary<string, int> and non-generic dictionary types pass.
            if (result && objectType.IsGenericType && (objectType.GetGenericArguments()[0] != typeof(string) && !objectType.GetGenericArguments()[0].IsEnum))
            {
                result = false;
            }
            return result;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            Type keyType;
            Type valueType;
            if (_resolvedTypes.ContainsKey(objectType))
            {
                keyType = _resolvedTypes[objectType].Item1;
                valueType = _resolvedTypes[objectType].Item2;
            }
            else
            {
                // Explicitly declared generic dictionary types are tried first; if none are found,
                // the default lookup is tried.
                var dictionaryTypes = ReflectionUtility.GetDictionaryTypes(objectType, true); // look for explicitly declared generic's first
                var dictionaryType = dictionaryTypes.Length > 0 ? dictionaryTypes[0] : null;
                if (dictionaryType == null)
                {
                    dictionaryTypes = ReflectionUtility.GetDictionaryTypes(objectType, false);  // try default found type
                    dictionaryType = dictionaryTypes.Length > 0 ? dictionaryTypes[0] : null;
                }
                // A non-generic match falls back to object for both keys and values.
                keyType = dictionaryType.IsGenericType ? dictionaryType.GetGenericArguments()[0] : typeof(object);
                valueType = dictionaryType.IsGenericType ? dictionaryType.GetGenericArguments()[1] : typeof(object);
                // Several threads may resolve the same type at once; each stores the same pair.
                _resolvedTypes[objectType] = new Tuple<Type, Type>(keyType, valueType);
            }
            var jsonObj = JToken.Load(reader);
            if (jsonObj == null)
            {
                return null;
            }
            var dict = ReflectionUtility.CreateGenericDictionary(keyType, valueType);
            // LoadDictionaryFromJsonObject fills the new dictionary from the loaded token, using
            // the serializer for keys and values of the resolved types.
            LoadDictionaryFromJsonObject(jsonObj, dict, keyType, valueType, serializer);
            return dict;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Written entry by entry: handing the dictionary itself back to the serializer would pick this converter again.
            writer.WriteStartObject();
            foreach (DictionaryEntry entry in (IDictionary)value)
            {
                // Keys are written with ToString, so an enum key becomes its name and a string key
                // is written unchanged; values go back through the serializer.
                writer.WritePropertyName(entry.Key.ToString());
                serializer.Serialize(writer, entry.Value);
            }
            writer.WriteEndObject();
        }

    }
}
