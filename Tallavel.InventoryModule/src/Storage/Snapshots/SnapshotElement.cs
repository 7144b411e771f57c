using System;

namespace Tallavel.InventoryModule.Storage.Snapshots
{
    /// <summary>
    /// This attribute provides a flag to indicate a property in the Snapshot entry class contains serializable data.
    /// </summary>
    public class SnapshotElement : Attribute
    {
        public string Key { get; set; }

        /// <summary>
        /// Callback to get/generate the property value dynamically. Caller will need to cast to the appropriate object type before setting values.
        /// Otherwise the getter will fail.
        /// </summary>
        public Func<object> Action { get; set; }

        /// <summary>
        /// The key is stored as given; Action stays null until a caller assigns it separately.
        /// </summary>
        public SnapshotElement( string key )
        {
            Key = key;
        }
    }
}
