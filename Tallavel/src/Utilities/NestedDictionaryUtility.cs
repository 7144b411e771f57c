/*
 * Reads and writes values in trees of Dictionary and List nodes by following a key path. SetValue
 * reads the parent with GetNestedValue; when the parent is missing, it builds the path and calls
 * itself once more to store the value.
 */
using System;
using System.Collections.Generic;

namespace Tallavel.Utilities
{
	public static class NestedDictionaryUtility
	{
		public static object GetNestedValue<TKey, TValue>(this IDictionary<TKey, TValue> data, TKey[] keys, object defaultValue = null)
		{
			if (data == null)
			{
				return null;
			}

			// When keys are given, a null or empty root returns null, not defaultValue.
			if (data.Count == 0 && keys != null && keys.Length > 0)
			{
				return null;
			}

			object ret = data;
			if (keys == null || keys.Length == 0)
			{
				return ret;
			}

			foreach (var key in keys)
			{
				// Only the concrete Dictionary and List types are walked; a list step needs the
				// key to be a string holding an in-range index.
				if (ret is Dictionary<TKey, TValue> dicRet && dicRet.ContainsKey(key))
				{
					ret = dicRet[key];
				}
				else if (ret is List<TValue> listRet && int.TryParse(key as string, out var idx) && idx >= 0 && listRet.Count > idx)
				{
					ret = listRet[idx];
				}
				else
				{
					// A missing step does not stop the walk: later keys are tried against
					// defaultValue, so the result is defaultValue unless it is itself a container
					// holding the remaining keys.
					ret = defaultValue;
				}
			}

			return ret;
		}

		public static List<object> GetPossibleList(IDictionary<string, object> data, params string[] path)
		{
			// Any result that is not a List<object>, including null, becomes a new empty list that
			// is not stored in data.
			return GetNestedValue(data, path) as List<object> ?? new List<object>();
		}

		public static void SetValue(object value, string key, IDictionary<string, object> data, string[] pathToValue)
		{
			var parent = GetNestedValue(data, pathToValue);

			if (parent is Dictionary<string, object> parentDictionary)
			{
				// Remove then Add replaces an existing entry under key.
				if (parentDictionary.ContainsKey(key))
				{
					parentDictionary.Remove(key);
					parentDictionary.Add(key, value);
				}
				else
				{
					parentDictionary.Add(key, value);
				}
			}
			else if (parent == null && pathToValue != null && pathToValue.Length > 0)
			{
				object json = data;

				foreach (var path in pathToValue)
				{
					if (json is Dictionary<string, object> tempDict)
					{
						if (!tempDict.ContainsKey(path))
						{
							var dict = new Dictionary<string, object>();
							tempDict[path] = dict;
							json = dict;
						}
						else
						{
							json = tempDict[path];
						}
					}
					else if (json is List<object> tempList)
					{
						// A list step pads the list with empty dictionaries up to the index, e.g.
						// count 1 and index 3 adds three; a non-numeric step gives -1 and stops
						// the build.
						var idx = SafeValue.Integer(path, -1);
						if (idx >= 0)
						{
							while (tempList.Count <= idx)
							{
								var dict = new Dictionary<string, object>();
								tempList.Add(dict);
							}

							json = tempList[idx];
						}
						else
						{
							_logger.Warn("Cannot generate the value for {0} since the base dictionary was missing!", path);
							json = null;
							break;
						}
					}
					else
					{
						_logger.Warn("Cannot generate the value for {0} since the base dictionary was missing!", path);
						json = null;
						break;
					}
				}

				if (json != null)
				{
					// Runs only when every step resolved; a parent that exists but is not a
					// Dictionary, such as a list, is left untouched by the second call.
					SetValue(value, key, data, pathToValue);
				}
			}
		}

		private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

	}
}
