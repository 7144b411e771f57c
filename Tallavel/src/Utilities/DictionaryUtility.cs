/*
 * Copies and edits dictionaries without failing on null input. Both Clone methods build a new
 * dictionary and recurse into values that are themselves dictionaries or lists, with lists going
 * through ListUtility.Clone. They add an entry only when its cloned value passes every predicate;
 * other values are shared by reference, not copied. The generic Clone adapts its TValue predicates
 * to object with DelegateUtility.ChangePredicateType so the same tests reach nested values. The
 * remaining helpers replace a value, move a value to a new key, read with a fallback, and merge
 * key lists.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Tallavel.Utilities
{
    public static class DictionaryUtility
    {
        public static IDictionary Clone(IDictionary dictionary, params Predicate<object>[] tests)
        {
            if(dictionary == null)
            {
                return null;
            }

            Type type = dictionary.GetType();

            IDictionary newDictionary;

            // For a generic source, the key and value types come from its first two generic
            // arguments. A non-generic source such as Hashtable is recreated through its
            // parameterless constructor, and Activator throws if there is none.
            if(type.IsGenericType)
            {
                Type[] typeArgs = type.GetGenericArguments();

                newDictionary = ReflectionUtility.CreateGenericDictionary(typeArgs[0], typeArgs[1]);
            }
            else
            {
                newDictionary = (IDictionary)Activator.CreateInstance(type);
            }


            if(newDictionary == null)
            {
                return null;
            }

            foreach(object key in dictionary.Keys)
            {
                object value = dictionary[key];
                
                object newVal;

                // IDictionary is tested before IList, and a null value falls to the default branch
                // and is kept as is.
                switch(value)
                {
                    case IDictionary d:
                        newVal = Clone(d, tests);
                        break;
                    case IList l:
                        newVal = ListUtility.Clone(l, tests);
                        break;
                    default:
                        newVal = value;
                        break;
                }

                // Predicates see the cloned value, so nested entries are already filtered when
                // their parent is tested. A test such as v != null drops null-valued entries at
                // every level.
                if(DelegateUtility.TestItemPredicates(newVal, tests))
                {
                    newDictionary.Add(key, newVal);
                }
            }

            return newDictionary;
        }

        public static IDictionary<TKey, TValue> Clone<TKey, TValue>(IDictionary<TKey, TValue> dictionary, params Predicate<TValue>[] tests)
        {
            if(dictionary == null)
            {
                return null;
            }

            // The copy is always a plain Dictionary with the default key comparer, whatever the
            // source type and comparer were.
            IDictionary<TKey, TValue> newDictionary = new Dictionary<TKey, TValue>();

            foreach(TKey key in dictionary.Keys)
            {
                TValue value = dictionary[key];
                
                TValue newVal;

                switch(value)
                {
                    case IDictionary d:
                        // Nested values are cast back to TValue after cloning, and the adapted
                        // predicates run on them as objects.
                        newVal = (TValue)Clone(d, DelegateUtility.ChangePredicateType<TValue, object>(tests));
                        break;
                    case IList l:
                        newVal = (TValue)ListUtility.Clone(l, DelegateUtility.ChangePredicateType<TValue, object>(tests));
                        break;
                    default:
                        newVal = value;
                        break;
                }

                if(DelegateUtility.TestItemPredicates(newVal, tests))
                {
                    newDictionary.Add(key, newVal);
                }
            }

            return newDictionary;
        }

        public static void SetValue<TKey, TValue>(IDictionary<TKey, TValue> dictionary, TKey key, TValue newVal)
        {
            if(dictionary == null)
            {
                return;
            }

            // Remove then Add gives replace-or-insert behaviour. A null dictionary is silently
            // ignored.
            if(dictionary.ContainsKey(key))
            {
                dictionary.Remove(key);
            }

            dictionary.Add(key, newVal);
        }

        public static bool ChangeKey<TKey, TValue>(IDictionary<TKey, TValue> dictionary, TKey oldKey, TKey newKey)
        {
            if(dictionary == null)
            {
                return false;
            }

            // Returns false without changes when the dictionary is null or empty, oldKey is
            // absent, or newKey is already present. That includes oldKey equal to newKey, since
            // that key already exists.
            if(dictionary.Count == 0)
            {
                return false;
            }


            TValue value;

            if(!dictionary.TryGetValue(oldKey, out value))
            {
                return false;
            }

            if(dictionary.ContainsKey(newKey))
            {
                return false;
            }

            dictionary.Remove(oldKey);
            dictionary.Add(newKey, value);

            return true;
        }

        public static TValue GetValue<TKey, TValue>(IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default(TValue))
        {
            // A null key returns the default up front, avoiding the ArgumentNullException that
            // Dictionary.ContainsKey would throw. A missing key also returns the default.
            if(dictionary == null || key == null)
            {
                return defaultValue;
            }

            if(!dictionary.ContainsKey(key))
            {
                return defaultValue;
            }

            return dictionary[key];
        }

        public static List<TKey> GetKeys<TKey, TValue>(params IDictionary<TKey, TValue>[] dictionaries)
        {
            // Builds the union of keys across all dictionaries in first-seen order. List.Contains
            // makes each duplicate check linear in the number of keys gathered so far.
            List<TKey> keys = new List<TKey>();

            if(dictionaries == null || dictionaries.Length == 0)
            {
                return keys;
            }

            foreach(IDictionary<TKey, TValue> dictionary in dictionaries)
            {
                foreach(TKey key in dictionary.Keys)
                {
                    if(!keys.Contains(key))
                    {
                        keys.Add(key);
                    }
                }
            }

            return keys;
        }
    }
}
