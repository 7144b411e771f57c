/*
 * Always replaces the vendor with a fixed string, whatever vendor was passed in. UpToDate is never
 * set, so it stays 0.
 */
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;

namespace Tallavel.InventoryModule.Utilities.Manipulations.AntivirusTypes
{
    public class Avg : BaseAntiVirus
    {
        public Avg(Software softwareEntry, string name, string vendor, string version) : base(softwareEntry, name, vendor, version)
        {
            Vendor = "AVG Technologies";
        }
    }
}
