/*
 * Caches XmlSerializer instances in a static dictionary keyed by a string built from the type, the
 * extra types and the root element name. Create looks the key up and, on a miss, builds a
 * serializer and stores it, and Remove drops an entry; both run under one static lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;

namespace Tallavel.Utilities.XML
{
    /// <summary>
    /// Provides access to a static cache of <see cref="XmlSerializer" /> objects used in creating serializable objects.
    /// </summary>
    public static class XmlSerializerCache
    {
        private static readonly Dictionary<string, XmlSerializer> _cache = new Dictionary<string, XmlSerializer>();
        private static readonly object _syncLock = new object();

        public static XmlSerializer Create(Type type, XmlRootAttribute root = null, Type[] extraTypes = null)
        {
            return Create(type, root, extraTypes, 0);
        }

        private static XmlSerializer Create(
            Type type, XmlRootAttribute root = null, Type[] extraTypes = null, int retryCount = 0)
        {
            // Construction happens inside the lock, so two threads asking for the same key build
            // only one serializer; the recursive retry re-enters the lock on the same thread,
            // which Monitor allows.
            lock (_syncLock)
            {
                string key = GetKey(type, root, extraTypes);
                XmlSerializer result = null;
                if (_cache.ContainsKey(key)) result = _cache[key];
                if (result != null) return result;
                try
                {
                    if (root != null)
                    {
                        result = extraTypes != null
                            ? new XmlSerializer(type, null, extraTypes, root, null)
                            : new XmlSerializer(type, root);
                    }
                    else
                    {
                        // Without a root, nulls and duplicates are dropped and
                        // XmlSerializer.FromTypes builds for the whole list; index 0 is the
                        // serializer for the requested type, since it was added first.
                        var list = new List<Type> { type };
                        if (extraTypes != null)
                        {
                            foreach (var extraType in extraTypes)
                            {
                                if (extraType == null) continue;
                                if (list.Contains(extraType)) continue;
                                list.Add(extraType);
                            }
                        }
                        result = list.Count == 1
                            ? new XmlSerializer(list[0])
                            : XmlSerializer.FromTypes(list.ToArray())[0];
                    }
                    if (result != null)
                        _cache.Add(key, result);
                }
                catch (FileNotFoundException)
                {
                    // retryCount 0, 1 and 2 each retry, so a fourth failure rethrows: at most four
                    // attempts.
                    if (retryCount < 3) return Create(type, root, extraTypes, retryCount + 1);
                    throw;
                }
                return result;
            }
        }

        private static string GetKey(Type type, XmlRootAttribute root = null, Type[] extraTypes = null)
        {
            // Example: type Ns.Foo, extra types [Ns.Bar, null] and root element Items give
            // Ns.Foo:Ns.Bar:Items; the root namespace and null extras do not enter the key, while
            // extra-type order does.
            string key = type.ToString();
            if (extraTypes != null)
            {
                foreach (var extraType in extraTypes)
                {
                    if (extraType == null) continue;
                    key += string.Format(CultureInfo.InvariantCulture, ":{0}", extraType.ToString());
                }
            }
            if (root != null)
                key += string.Format(CultureInfo.InvariantCulture, ":{0}", root.ElementName);
            return key;
        }

        /// <summary>
        /// Only finds the entry when called with the same type, extra types and root element name
        /// that produced the key in Create.
        /// </summary>
        public static void Remove(Type type, XmlRootAttribute root = null, Type[] extraTypes = null)
        {
            lock (_syncLock)
            {
                string key = GetKey(type, root, extraTypes);
                if (_cache.ContainsKey(key)) _cache.Remove(key);
            }
        }

    }
}
