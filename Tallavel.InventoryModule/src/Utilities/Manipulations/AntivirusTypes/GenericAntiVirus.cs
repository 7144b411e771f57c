/*
 * Report for products with no freshness probe: it keeps the base fields, and UpToDate stays 0.
 */
using NLog;

namespace Tallavel.InventoryModule.Utilities.Manipulations.AntivirusTypes
{
    public class GenericAntiVirus : BaseAntiVirus
    {
        public GenericAntiVirus(Storage.Models.CollectionMembers.Software softwareEntry, string name, string vendor, string version) : base(softwareEntry, name, vendor, version) { }
    }
}
