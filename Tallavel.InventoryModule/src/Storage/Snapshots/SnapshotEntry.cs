/*
 * Base for typed views onto a nested string-keyed dictionary. An entry keeps a shared DataModel
 * and a BasePath naming its section, and derived properties read and write keys there through the
 * protected GetSnapshot* and SetSnapshotValue helpers. Members tagged with SnapshotField are the
 * entry's fields: Serialize copies their values into a fresh dictionary, and Comparator walks them
 * against another entry of the same runtime type to drive GetDiff, Equals and GetHashCode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using Tallavel.InventoryModule.Utilities;
using Tallavel.Utilities;

namespace Tallavel.InventoryModule.Storage.Snapshots
{
    public abstract partial class SnapshotEntry : IDiffable
    {
        #region Creation
        /// <summary>
        /// The path constructor stores the caller's dictionary itself, not a copy, so writes show
        /// up there and in every other entry built on it.
        /// </summary>
        public IDictionary<string, object> DataModel { get; protected set; }

        public string[] BasePath { get; protected set; }

        public bool HasBasePath => BasePath != null && BasePath.Length > 0 && !string.IsNullOrEmpty(BasePath[0]);

        /// <summary>
        /// Dictates whether or not we had any real information to set this snapshot's data
        /// </summary>
        public bool HasData { get; protected set; }

        /// <summary>
        /// Creates an instance of the derived object with the specified data model and base path
        /// </summary>
        /// <typeparam name="T">Derivative type to create</typeparam>
        /// <param name="dataModel">Underlying data model that the snapshot object is based on</param>
        /// <param name="path">Base path to the object nested within the snapshot data model (e.g. hosts.unknown.<base path>)</param>
        /// <returns>New instance of the derived object</returns>
        public static T Create<T>(IDictionary<string, object> dataModel, string[] path, bool hasData = false) where T : SnapshotEntry, new()
        {
            // Sets the properties directly, so the path constructor's seeding never runs and
            // HasData is just the argument, false by default.
            return new T {BasePath = path, DataModel = dataModel, HasData = hasData};
        }

        /// <summary>
        /// Create a new instance of T with the provided dictionary and optional path. If path is empty, the provided dictionary will be used as the root.
        /// </summary>
        /// <typeparam name="T">The type of SnapshotObject to create</typeparam>
        /// <param name="values">The dictionary that will get passed to the new SnapshotObject</param>
        /// <param name="path">The path within the snapshot that this object will be contained within</param>
        /// <returns></returns>
        public static T Create<T>(IDictionary<string, object> values, params string[] path)
        {
            var snapshotItem = default(T);

            // Look for our two parameter constructor

            var constructor = typeof (T).GetConstructor(new[] {typeof (IDictionary<string, object>), typeof (string[])});

            // GetConstructor with a type array finds public instance constructors only. When none
            // matches, this method returns default(T), which is null for a reference type, instead
            // of throwing.
            if (constructor != null)
                snapshotItem = (T) constructor.Invoke(new object[] {values, path});

            return snapshotItem;
        }

        protected SnapshotEntry(IDictionary<string, object> dataModel)
        {
            DataModel = dataModel ?? new Dictionary<string, object>();
        }

        protected SnapshotEntry() : this(new Dictionary<string, object>()) { }

        /// <summary>
        /// values must be non-null, else ArgumentException. If the first path key is missing, an
        /// empty dictionary is added under it in the caller's dictionary and HasData stays false;
        /// otherwise, or when there is no usable path, HasData is true. Example: {} with path
        /// {"Bios"} becomes {"Bios": {}}.
        /// </summary>
        protected SnapshotEntry(IDictionary<string, object> values, params string[] path) : this()
        {
            if (values == null)
                throw new ArgumentException("values");

            BasePath = path;

            if (HasBasePath && !values.ContainsKey(BasePath[0]))
                values.Add(BasePath[0], new Dictionary<string, object>());
            else
                HasData = true;

            DataModel = values;
        }


        #endregion

        //Replace this snapshot's data with a deep copy of the data sent to it.
        public virtual void CopyFrom(SnapshotEntry o)
        {
            // A null source leaves this entry unchanged, and a source of another runtime type
            // throws before anything is copied.
            if (o == null)
                return;

            if (GetType() != o.GetType())
                throw new InvalidOperationException("Cannot copy from type " + o.GetType().Name + " to type " + GetType().Name);

            DataModel = DictionaryUtility.Clone(o.DataModel);
            HasData = o.HasData;
            // The path array is assigned by reference, so both entries share one BasePath array.
            BasePath = o.BasePath;
        }

        /// <summary>
        /// null gives false, a Type is tested as itself and any other value by its runtime type, so
        /// a List&lt;object&gt; and typeof(List&lt;object&gt;) give the same answer.
        /// IsDictionaryType dispatches the same way.
        /// </summary>
        public static bool IsListType(object value)
        {
            if (value == null)
                return false;

            var t = value as Type;

            if (t != null)
                return IsListType(t);

            return IsListType(value.GetType());
        }

        public static bool IsListType(Type type)
        {
            return type.IsListType();
        }

        public static bool IsDictionaryType(object value)
        {
            if (value == null)
                return false;

            var t = value as Type;

            if (t != null)
                return IsDictionaryType(t);

            return IsDictionaryType(value.GetType());
        }

        public static bool IsDictionaryType(Type type)
        {
            return type.IsDictionaryType();
        }

        /// <summary>
        /// Builds a new dictionary from the SnapshotField members rather than copying DataModel, so
        /// only tagged values appear, exactly as their getters return them. With BasePath {"Bios"}
        /// the result is {"Bios": {"Name": ..., ...}}. With an empty path the keys sit at the root,
        /// and only BasePath[0] is ever used.
        /// </summary>
        public virtual Dictionary<string, object> Serialize()
        {
            var methods = GetType().GetMethods();
            var properties = GetType().GetProperties();
            var dictionarySnapshotScan = new Dictionary<string, object>();

            // Determine base location to put values within snapshot

            Dictionary<string, object> snapshotDictionary = dictionarySnapshotScan;

            string keyName = BasePath.Length != 0 ? BasePath[0] : null;

            if (!string.IsNullOrEmpty(keyName))
            {
                snapshotDictionary = new Dictionary<string, object>();
                dictionarySnapshotScan[keyName] = snapshotDictionary;
            }

            foreach (PropertyInfo property in properties)
            {
                var field = property.GetCustomAttribute<SnapshotField>();

                if (field != null)
                    snapshotDictionary[field.Key] = property.GetValue(this);
            }

            foreach (MethodInfo method in methods)
            {
                var field = method.GetCustomAttribute<SnapshotField>();

                if (field != null)
                    snapshotDictionary[field.Key] = method.Invoke(this, null);
            }

            return dictionarySnapshotScan;
        }

        /// <summary>
        /// Gets the difference between the calling class instance (new) and the old SnapshotEntry passed in. Returns a Dictionary of like "Updated" and there inside them the keys and values.
        /// </summary>
        /// <param name="old"></param>
        /// <returns></returns>
        public virtual IDictionary<string, object> GetDiff(IDiffable old)
        {
            // Returns null for an old entry of another runtime type, for an entry without data,
            // and when nothing changed. A null old makes every tagged field compare against null.
            // Changed fields carry their new value: old Version "1.0" and new "1.1" give
            // {"Updated": {"Version": "1.1"}}, and a field that became null is reported as Updated
            // with null.
            if (old != null && !GetType().Equals(old.GetType()))
                return null;

            if (!HasData)
                return null;

            IDictionary<string, object> diff = new Dictionary<string, object>();
            IDictionary<string, object> updated = new Dictionary<string, object>();

            Action<string, object, object, CompareState> compare = (name, oldVal, newVal, type) => 
            {
                if (type.Equals(CompareState.Updated))
                    updated.Add(name, newVal);
            };

            Comparator(old, compare);

            if (updated.Count == 0)
                return null;

            diff.Add("Updated", updated);

            return diff;
        }

        /// <summary>
        /// Equal only when the runtime types match and every tagged field compares Equal in
        /// Comparator. BasePath, HasData and untagged keys in DataModel play no part.
        /// </summary>
        public override bool Equals(object snap)
        {
            if (snap == null || !GetType().Equals(snap.GetType()))
                return false;

            bool isEqual = true;

            Action<string, object, object, CompareState> compare = (name, oldVal, newVal, type) => {
                isEqual = isEqual && type.Equals(CompareState.Equal);
            };

            Comparator(snap, compare);

            return isEqual;
        }
        /// <summary>
        /// Compares raw state instead of field values. The static object.Equals used here compares
        /// the BasePath arrays by reference, so equal but separate path arrays make this false.
        /// </summary>
        protected bool Equals(SnapshotEntry other)
        {
            return Equals(DataModel, other.DataModel) &&
                   Equals(BasePath, other.BasePath) && HasData == other.HasData;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Built from the same field values that Equals compares (lists, compared by content, add nothing)
                var hashCode = GetType().GetHashCode();
                // With this on both sides every field reports Equal and only newVal is used. Each
                // field folds in as hash * 397 ^ valueHash, with null giving 0, and unchecked lets
                // the multiply wrap. Example: start h and one field hashing to 5 give h * 397 ^ 5.
                Comparator(this, (name, oldVal, newVal, type) => hashCode = (hashCode * 397) ^ ((newVal != null && !IsListType(newVal)) ? newVal.GetHashCode() : 0));
                return hashCode;
            }
        }        
        /// <summary>
        /// Visits every public property, then every public method, that carries SnapshotField, and
        /// reports one state per member. New values come from this and old ones from old, or null
        /// when old is null, which must otherwise share this runtime type. Equal means both are
        /// null, newVal.Equals(oldVal) holds, or ListUtility.IsEqual accepts the two lists;
        /// anything else, including new null with old set, is Updated.
        /// </summary>
        private void Comparator(Object old, Action<string, object, object, CompareState> doCompare)
        {
            var methods = GetType().GetMethods();
            var properties = GetType().GetProperties();
            foreach (PropertyInfo property in properties)
            {
                var field = property.GetCustomAttribute<SnapshotField>();
                if (field != null)
                {
                    // Values are getter results, so the comparison works on the converted typed
                    // value, not on the raw object stored in DataModel.
                    object newVal = property.GetValue(this);
                    object oldVal = old != null ? property.GetValue(old) : null;

                    if (newVal == null && oldVal == null || ( newVal != null && newVal.Equals(oldVal)))
                    {
                        doCompare.Invoke(field.Key, oldVal, newVal, CompareState.Equal);
                    }
                    else if (IsListType(newVal) && ListUtility.IsEqual((List<Object>) ListUtility.ConvertToList(newVal), (List<Object>) ListUtility.ConvertToList(oldVal)))
                    {
                        doCompare.Invoke(field.Key, oldVal, newVal, CompareState.Equal);
                    }
                    else
                    {
                        doCompare.Invoke(field.Key, oldVal, newVal, CompareState.Updated);
                    }
                }
            }
            foreach (MethodInfo method in methods)
            {
                var field = method.GetCustomAttribute<SnapshotField>();
                if (field != null)
                {
                    var newVal = method.Invoke(this, null);
                    var oldVal = old != null ? method.Invoke(old, null) : null;

                    if (newVal == null && oldVal == null || (newVal != null && newVal.Equals(oldVal)))
                    {
                        doCompare.Invoke(field.Key, oldVal, newVal, CompareState.Equal);
                    }
                    else if (IsListType(newVal) && ListUtility.IsEqual((List<Object>) ListUtility.ConvertToList(newVal), (List<Object>) ListUtility.ConvertToList(oldVal)))
                    {
                        doCompare.Invoke(field.Key, oldVal, newVal, CompareState.Equal);
                    }
                    else
                    {
                        doCompare.Invoke(field.Key, oldVal, newVal, CompareState.Updated);
                    }
                }
            }
        }

        #region Get snapshot value helper functions and their core
        private string[] GetFullPath(params string[] extensions)
        {
            return BasePath.Join(extensions);
        }

        protected object GetSnapshotValue(params string[] extensions)
        {
            var path = GetFullPath(extensions);

            return DataModel.GetNestedValue(path);
        }

        /// <summary>
        /// Null and strings pass through unchanged. Any other stored value goes through ToString,
        /// so a stored int 3 reads as "3".
        /// </summary>
        protected string GetSnapshotStringValue(params string[] extensions)
        {
            var value = GetSnapshotValue(extensions);

            if (value == null || value is string)
                return value as string;

            return value.ToString();
        }

        protected Guid? GetSnapshotGuidValue(params string[] extensions)
        {
            return GetSnapshotValue(extensions).NullableGuid();
        }

        protected IPAddress GetSnapshotIpAddressValue(params string[] extensions)
        {
            return GetSnapshotValue(extensions).IpAddress();
        }

        protected PhysicalAddress GetSnapshotPhysicalAddressValue(params string[] extensions)
        {
            return GetSnapshotValue(extensions).PhysicalAddress();
        }

        protected int? GetSnapshotIntValue(params string[] extensions)
        {
            return GetSnapshotValue(extensions).NullableInteger();
        }

        protected uint? GetSnapshotUIntValue(params string[] extensions)
        {
            return GetSnapshotValue(extensions).NullableUInteger();
        }

        protected long? GetSnapshotLongValue(params string[] extensions)
        {
            return GetSnapshotValue(extensions).NullableLong();
        }

        protected bool? GetSnapshotBoolValue(params string[] extensions)
        {
            return GetSnapshotValue(extensions).NullableBool();
        }

        protected double? GetSnapshotDoubleValue(params string[] extensions)
        {
            return GetSnapshotValue(extensions).NullableDouble();
        }

        protected ulong? GetSnapshotULongValue(params string[] extensions)
        {
            return GetSnapshotValue(extensions).NullableULong();
        }

        protected ushort? GetSnapshotUShortValue(params string[] extensions)
        {
            return GetSnapshotValue(extensions).NullableUShort();
        }

        /// <summary>
        /// Returns the stored object only if it is an IEnumerable&lt;object&gt;, otherwise null. A
        /// string or a List&lt;int&gt; does not qualify, since covariance excludes value-type
        /// elements.
        /// </summary>
        protected IEnumerable<object> GetSnapshotListValue(params string[] extensions)
        {
            return GetSnapshotValue(extensions) as IEnumerable<object>;
        }

        /// <summary>
        /// Never returns null. An existing IEnumerable&lt;T&gt; comes back as the same instance, an
        /// IEnumerable&lt;object&gt; is converted element by element, and a lone string becomes a
        /// one-element list. Anything else, including a missing value, gives an empty list.
        /// </summary>
        protected IEnumerable<T> GetSnapshotListValue<T>(params string[] extensions)
        {
            var path = GetFullPath(extensions);

            var obj = DataModel.GetNestedValue(path);
            // A string is an IEnumerable<char>, so with T as char a stored string is returned here
            // as its characters instead of going through the single-value branch.
            IEnumerable<T> list = obj as IEnumerable<T>;

            if (list != null)
                return list;

            var values = obj as IEnumerable<object>;
            var singleValue = obj as string;

            if (values != null)
            {
                // Convert objects to equivalent values of T
                list = new List<T>();

                foreach (var value in values)
                {
                    T t = Convert<T>(value, extensions);

                    // For a non-nullable value type T this check is always true, so converted
                    // defaults are kept. Only a reference or nullable T drops elements that
                    // convert to null.
                    if (t != null)
                        ((List<T>) list).Add(t);
                }
            }
            else if (singleValue != null)
            {
                list = new List<T>();
                T t = Convert<T>(obj, extensions);

                if (t != null)
                    ((List<T>)list).Add(t);
            }

            return list ?? new List<T>();
        }

        private static T Convert<T>(object value, string[] extensions)
        {
            return SafeValue.Generic<T>(value);
        }

        protected DateTime? GetSnapshotDateTimeValue(string[] format, params string[] extensions)
        {
            return GetSnapshotValue(extensions).SafeParseDateTime(null, format);
        }

        #endregion

        #region Set snapshot value helper functions
        /// <summary>
        /// With no extensions it returns without touching HasData. The last extension is the leaf
        /// key and the earlier ones extend BasePath, so in Bios SetSnapshotValue(v, "Name") sends
        /// key "Name" with an empty sub-path under {"Bios"}. HasData becomes true even for a null
        /// value.
        /// </summary>
        protected void SetSnapshotValue(object value, params string[] extensions)
        {
            if (extensions == null || extensions.Length < 1)
                return;

            // Get the key and get the path for the object
            var key = extensions.Last();
            var path = extensions.Take(extensions.Length - 1).ToArray();

            // Set the value
            NestedDictionaryUtility.SetValue(value, key, DataModel, GetFullPath(path));

            // Flag that we have data
            HasData = true;
        }
        #endregion
    }
}
