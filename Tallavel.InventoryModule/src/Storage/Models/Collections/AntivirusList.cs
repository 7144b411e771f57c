/*
 * Collection of Antivirus entries read from the "Antivirus" path of the given data model, with
 * each entry identified by its DisplayName.
 */
#nullable enable
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using Tallavel.InventoryModule.Storage.Snapshots;
using System.Collections.Generic;

namespace Tallavel.InventoryModule.Storage.Models.Collections
{
    public class AntivirusList: SnapshotEntryCollection<Antivirus>
    {
        /// <summary>
        /// PathToEntries is static, so it is already initialized when this constructor initializer
        /// passes it to the base.
        /// </summary>
        public AntivirusList(IDictionary<string, object> dataModel) : base(dataModel, PathToEntries) { }

        public static string[] PathToEntries = ["Antivirus"];

        public override object? GetIdentifyingField(Antivirus entry)
        {
            return entry.DisplayName;
        }

        public override string GetIdentifyingFieldName(Antivirus entry)
        {
            return "DisplayName";
        }
    }
}
