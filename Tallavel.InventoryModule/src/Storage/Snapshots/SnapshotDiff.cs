/*
 * Holds five Snapshot references (old, new, updated, added and removed). The constructor stores
 * them as given in public, writable fields, with no checks or copying.
 */
namespace Tallavel.InventoryModule.Storage.Snapshots
{
    public class SnapshotDiff
    {
        public Snapshot Old;
        public Snapshot New;
        public Snapshot Updated;
        public Snapshot Added;
        public Snapshot Removed;

        public SnapshotDiff ( Snapshot oldSnap, Snapshot newSnap, Snapshot updated, Snapshot added, Snapshot removed )
        {
            Old     = oldSnap;
            New     = newSnap;
            Updated = updated;
            Added   = added;
            Removed = removed;
        }
    }
}
