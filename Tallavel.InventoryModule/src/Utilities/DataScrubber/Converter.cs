/*
 * Declares the contract for turning a whole snapshot, or a diff between snapshots, into a list of
 * JSON API entries.
 */
using System.Collections.Generic;
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.Utilities.JSON;

namespace Tallavel.InventoryModule.Utilities.DataScrubber
{
    public abstract class Converter
    {
        public abstract IList<JsonApiEntry> Convert(Snapshot snap);
        public abstract IList<JsonApiEntry> Convert(SnapshotDiff diff);
    }
}
