/*
 * Collection of Product entries under the "Product" path of the data model, with each entry
 * identified by its Name.
 */
#nullable enable
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using Tallavel.InventoryModule.Storage.Snapshots;
using System.Collections.Generic;

namespace Tallavel.InventoryModule.Storage.Models.Collections
{
    public class ProductList: SnapshotEntryCollection<Product>
    {
        public ProductList(IDictionary<string, object> dataModel) : base(dataModel, PathToEntries) { }

        public static string[] PathToEntries = ["Product"];

        /// <summary>
        /// Returns the entry's Name, and GetIdentifyingFieldName names the same field for every
        /// entry.
        /// </summary>
        public override object? GetIdentifyingField(Product entry)
        {
            return entry.Name;
        }

        public override string GetIdentifyingFieldName(Product entry)
        {
            return "Name";
        }
    }
}
