/*
 * Collection of Printer entries kept under the "Printer" path of the data model, with each entry
 * identified by its Name.
 */
#nullable enable
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using Tallavel.InventoryModule.Storage.Snapshots;
using System.Collections.Generic;

namespace Tallavel.InventoryModule.Storage.Models.Collections
{
    public class PrinterList: SnapshotEntryCollection<Printer>
    {
        public PrinterList(IDictionary<string, object> dataModel) : base(dataModel, PathToEntries) { }

        /// <summary>
        /// Static, so the constructor initializer can pass it to the base before this instance is
        /// built.
        /// </summary>
        public static string[] PathToEntries = ["Printer"];

        public override object? GetIdentifyingField(Printer entry)
        {
            return entry.Name;
        }

        public override string GetIdentifyingFieldName(Printer entry)
        {
            return "Name";
        }
    }
}
