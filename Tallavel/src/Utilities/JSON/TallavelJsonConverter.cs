/*
 * Builds payloads with data, attributes, relationships and meta keys as nested dictionaries and
 * serializes them with shared Newtonsoft settings. A JsonApiEntry holds a type, id, service,
 * action, attributes and named relationships. Its ToJsonStruct turns these into dictionaries,
 * recursing through each JsonApiRelationship, and ToJson serializes the result through
 * TallavelJsonConverter with the static SerializerSettings. JsonPayloadWrapper adds a meta block
 * drawn from GlobalStore and ApiVersionManager. TallavelJsonConverter.ToDictionary goes the other
 * way, turning JSON text into plain dictionaries, lists and values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Tallavel.Converters;
using Tallavel.Utilities.Api;
using Tallavel.Modules;
using Tallavel.Storage;

namespace Tallavel.Utilities.JSON
{
    public class TallavelJsonConverter
    {
        public static JsonSerializerSettings SerializerSettings { get; set; }
        private static TallavelJsonConverter _default;
        /// <summary>
        /// Created on first access and reused by later calls.
        /// </summary>
        public static TallavelJsonConverter Default => _default ?? (_default = new TallavelJsonConverter());

        public static ApiTypeManager TypeManager;

        static TallavelJsonConverter()
        {
            // The static constructor runs before any member is used, so SerializerSettings starts
            // with ModuleSerializationBinder and the three converters; assigning the property
            // later replaces them for every subsequent ToJson call.
            if (SerializerSettings == null)
            {
                SerializerSettings = new JsonSerializerSettings
                {
                    Binder = ModuleSerializationBinder.Instance,
                    Converters = new List<JsonConverter>
                    {
                        new DateTimeConverter(),
                        new IpAddressConverter(),
                        new JsonApiEntryConverter()
                    }
                };
            }

            TypeManager = ApiTypeManager.Default;
        }

        public static string ToJson(object value)
        {
            return JsonConvert.SerializeObject(value, Formatting.Indented, SerializerSettings);
        }

        public static Dictionary<string, object> ToDictionary(string json)
        {
            // Only a JSON object at the root yields a dictionary; an array or scalar root makes
            // the as-cast return null, and invalid JSON throws from JToken.Parse. Example:
            // {"a":[1,{"b":true}]} becomes a dictionary whose "a" entry is a List<object> holding
            // 1 as a long and a nested dictionary.
            return ToObject(JToken.Parse(json)) as Dictionary<string, object>;
        }

        private static object ToObject(JToken token)
        {
            // Objects become Dictionary<string, object> and arrays List<object>, by recursion;
            // scalar tokens, including JSON null, are unwrapped to their raw JValue value.
            switch (token.Type)
            {
                case JTokenType.Object:
                    return token.Children<JProperty>()
                                .ToDictionary(prop => prop.Name,
                                              prop => ToObject(prop.Value));

                case JTokenType.Array:
                    return token.Select(ToObject).ToList();

                default:
                    return ((JValue)token).Value;
            }
        }
    }

    public class JsonApiEntry
    {
        public IDictionary<string, object> Attributes { get; set; }
        public IDictionary<string, JsonApiRelationship> Relationships { get; set; }

        public string Id { get; set; }
        public string Type { get; set; }
        public string Service { get; set; }
        public string Action { get; set; }

        public JsonApiEntry() : this(null)
        {
        }
        /// <summary>
        /// Attributes and Relationships start as empty dictionaries, and ToJsonStruct reads both
        /// without null checks, so they must not be set to null.
        /// </summary>
        public JsonApiEntry(string type, string service = null, string id = null, string action = null)
        {
            Type = type;
            Service = service;
            Action = action;
            Id = id;

            Attributes = new Dictionary<string, object>();
            Relationships = new Dictionary<string, JsonApiRelationship>();
        }

        public object this[string key]
        {
            // With the default Dictionary, reading a missing key throws KeyNotFoundException,
            // while setting adds or replaces.
            get { return Attributes[key]; }
            set { Attributes[key] = value; }
        }

        public void SetAttribute(string name, object value)
        {
            // Adds the attribute or replaces an existing value under the same name, so a repeated
            // name does not throw.
            if (Attributes.ContainsKey(name))
            {
                Attributes[name] = value;
                return;
            }

            Attributes.Add(name, value);
        }

        public void SetRelationship(string name, JsonApiRelationship relationship)
        {
            if (Relationships.ContainsKey(name))
            {
                Relationships[name] = relationship;
                return;
            }

            Relationships.Add(name, relationship);
        }

        /// <summary>
        /// Type, id, service and action appear only when non-empty, attributes always appear even
        /// when empty, and relationships appear only when there is at least one. With
        /// includeDataRoot true the result is {data: contents} plus meta when given; with false,
        /// the contents come back bare and meta is ignored. Example: new JsonApiEntry("user", id:
        /// "7") gives {data: {type: user, id: 7, attributes: {}}}.
        /// </summary>
        public IDictionary<string, object> ToJsonStruct(IDictionary<string, object> meta = null, bool includeDataRoot = true)
        {
            Dictionary<string, object> dataRoot = new Dictionary<string, object>();
            Dictionary<string, object> dataContents = new Dictionary<string, object>();

            if (!string.IsNullOrEmpty(Type))
                dataContents.Add("type", Type);

            if (!string.IsNullOrEmpty(Id))
                dataContents.Add("id", Id);

            if (!string.IsNullOrEmpty(Service))
                dataContents.Add("service", Service);

            if (!string.IsNullOrEmpty(Action))
                dataContents.Add("action", Action);

            dataContents.Add("attributes", Attributes);

            if (Relationships.Count > 0)
            {
                Dictionary<string, object> relationships = new Dictionary<string, object>();
                foreach (var relationship in Relationships)
                {
                    var value = relationship.Value;
                    var key = relationship.Key;
                    // Each relationship becomes {data: ...}, where data is null, one entry's
                    // contents or a list of contents, depending on how many entries it holds, with
                    // no nested data root or meta.
                    relationships.Add(key, new Dictionary<string, object>
                    {
                        {"data", value.ToJsonStruct(null, false)}
                    });
                }

                dataContents.Add("relationships", relationships);
            }

            if (!includeDataRoot)
                return dataContents;

            dataRoot.Add("data", dataContents);
            if (meta != null)
                dataRoot.Add("meta", meta);

            return dataRoot;
        }

        public string ToJson(IDictionary<string, object> meta = null)
        {
            return TallavelJsonConverter.ToJson(ToJsonStruct(meta));
        }
    }

    public class JsonApiRelationship
    {
        public IList<JsonApiEntry> Entries { get; set; }

        public JsonApiRelationship()
        {
            Entries = new List<JsonApiEntry>();
        }

        public void Add(JsonApiEntry entry)
        {
            Entries.Add(entry);
        }

        /// <summary>
        /// Zero entries give null, one gives that entry's structure directly, and two or more give
        /// a list, so consumers must handle all three shapes.
        /// </summary>
        public object ToJsonStruct(IDictionary<string, object> meta = null, bool includeDataRoot = true)
        {
            if (Entries.Count == 0) return null;

            if (Entries.Count == 1) return Entries[0].ToJsonStruct(meta, includeDataRoot);

            return Entries.Select(entry => entry.ToJsonStruct(meta, includeDataRoot)).ToList();
        }
    }

    /// <summary>
    /// Simple wrapper for standard meta data.
    /// </summary>
    public static class JsonPayloadWrapper
    {
        /// <summary>
        /// Mutates and returns the given payload; a null GlobalStore key is sent as an empty
        /// string, and with a Dictionary an existing "meta" key makes Add throw.
        /// </summary>
        public static IDictionary<string, object> Wrap(IDictionary<string, object> payload)
        {
            string key = GlobalStore.Instance.Key ?? "";

            var meta = new Dictionary<string, object>
            {
                { "uuid", GlobalStore.Instance.Guid.ToString() },
                { "key", key },
                { "api_version", ApiVersionManager.GetVersionString(ApiVersionManager.CurrentVersion) }
            };

            payload.Add("meta", meta);
            return payload;
        }

        public static IDictionary<string, object> Wrapper()
        {
            return Wrap(new Dictionary<string, object>());
        }

        /// <summary>
        /// Result shape: {meta: {...}, data: {type: type, attributes: payload}}.
        /// </summary>
        public static IDictionary<string, object> WrapPayload(string type, IDictionary<string, object> payload)
        {
            IDictionary<string, object> result = Wrapper();
            var data = new Dictionary<string, object>()
            {
                {"type", type },
                {"attributes", payload }
            };
            result.Add("data", data);
            return result;
        }
    }
}
