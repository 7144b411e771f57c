/*
 * Attribute carrying a string key, set by its constructor, and an object-returning delegate that
 * stays null unless assigned.
 */
namespace Tallavel.InventoryModule.Utilities
{
    using System;

    public class SnapshotField : Attribute
    {
        public string Key { get; set; }
        public Func<Object> Action { get; set; }

        public SnapshotField(string key)
        {
            Key = key;
        }
    }
}
