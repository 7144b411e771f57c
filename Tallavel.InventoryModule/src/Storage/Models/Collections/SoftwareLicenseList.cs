/*
 * Collection of SoftwareLicense entries read from the "SoftwareLicenses" path of the data model,
 * with each entry identified by its Name.
 */
#nullable enable
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using Tallavel.InventoryModule.Storage.Snapshots;
using System.Collections.Generic;

namespace Tallavel.InventoryModule.Storage.Models.Collections
{
    public class SoftwareLicenseList: SnapshotEntryCollection<SoftwareLicense>
    {
        public SoftwareLicenseList(IDictionary<string, object> dataModel) : base(dataModel, PathToEntries) { }

        /// <summary>
        /// The path segment is plural ("SoftwareLicenses"), unlike the singular segments that most
        /// sibling lists use.
        /// </summary>
        public static string[] PathToEntries = ["SoftwareLicenses"];

        public override object? GetIdentifyingField(SoftwareLicense entry)
        {
            return entry.Name;
        }

        public override string GetIdentifyingFieldName(SoftwareLicense entry)
        {
            return "Name";
        }
    }
}
