/*
 * Produces the same entries as CloudInventorySerializer but with null-valued attributes removed.
 * Every override gets its entry from the shared CloudInventorySerializer.Instance and passes the
 * result through RemoveNulls. RemoveNulls builds a new entry carrying the original type, service,
 * action and relationships plus only the non-null attributes. A single instance is created lazily
 * and reached through Instance, which hides the base class's Instance.
 */
using NLog;
using Tallavel.InventoryModule.Storage.Models;
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using Tallavel.Utilities.JSON;

namespace Tallavel.CloudInventoryModule.Utilities.DataManipulation
{
    public class CloudInventoryDiffSerializer : CloudInventorySerializer
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static CloudInventoryDiffSerializer _instance;
        /// <summary>
        /// Created on the first read and reused for every later read. The new modifier hides the
        /// inherited Instance, so callers going through this type get the diff serializer.
        /// </summary>
        public static new CloudInventoryDiffSerializer Instance
        {
            get
            {
                if (_instance == null)
                {
                    _logger.Debug("New finder diff serializer created");
                    _instance = new CloudInventoryDiffSerializer();
                }
                return _instance;
            }
        }

        public override JsonApiEntry SerializeAntivirus(Antivirus antivirus, params object[] args)
        {
            // Calls the base class's singleton rather than this object's inherited method, so the
            // base serialization is reused unchanged. Every override below follows the same
            // pattern.
            var entry = CloudInventorySerializer.Instance.SerializeAntivirus(antivirus, args);
            return RemoveNulls(entry);
        }
        public override JsonApiEntry SerializeBattery(Battery battery, params object[] args)
        {
            var entry = CloudInventorySerializer.Instance.SerializeBattery(battery, args);
            return RemoveNulls(entry);
        }
        public override JsonApiEntry SerializeLogicalDisk(LogicalDisk logicalDisk, params object[] args)
        {
            var entry = CloudInventorySerializer.Instance.SerializeLogicalDisk(logicalDisk, args);
            return RemoveNulls(entry);
        }
        public override JsonApiEntry SerializeDesktopMonitor(DesktopMonitor desktopMonitor, params object[] args)
        {
            var entry = CloudInventorySerializer.Instance.SerializeDesktopMonitor(desktopMonitor, args);
            return RemoveNulls(entry);
        }
        public override JsonApiEntry SerializeService(Service service, params object[] args)
        {
            var entry = CloudInventorySerializer.Instance.SerializeService(service, args);
            return RemoveNulls(entry);
        }
        public override JsonApiEntry SerializeVideoController(VideoController videoController, params object[] args)
        {
            var entry = CloudInventorySerializer.Instance.SerializeVideoController(videoController, args);
            return RemoveNulls(entry);
        }
        public override JsonApiEntry SerializePrinter(Printer printer, params object[] args)
        {
            var entry = CloudInventorySerializer.Instance.SerializePrinter(printer, args);
            return RemoveNulls(entry);
        }
        public override JsonApiEntry SerializeNetworkInterfaceEntry(NetworkInterfaceEntry networkInterface, params object[] args)
        {
            var entry = CloudInventorySerializer.Instance.SerializeNetworkInterfaceEntry(networkInterface, args);
            return RemoveNulls(entry);
        }
        public override JsonApiEntry SerializeNetworkUser(NetworkUser networkUser, params object[] args)
        {
            var entry = CloudInventorySerializer.Instance.SerializeNetworkUser(networkUser, args);
            return RemoveNulls(entry);
        }
        public override JsonApiEntry SerializeSoftware(Software software, params object[] args)
        {
            var entry = CloudInventorySerializer.Instance.SerializeSoftware(software, args);
            return RemoveNulls(entry);
        }
        public override JsonApiEntry SerializeProduct(Product product, params object[] args)
        {
            var entry = CloudInventorySerializer.Instance.SerializeProduct(product, args);
            return RemoveNulls(entry);
        }

        public override JsonApiEntry SerializeOperatingSystem(InventoryModule.Storage.Models.OperatingSystem operatingSystem, params object[] args)
        {
            var entry = CloudInventorySerializer.Instance.SerializeOperatingSystem(operatingSystem, args);
            return RemoveNulls(entry);
        }

        /// <summary>
        /// Go through each attribute we are checking for to remove the nulls
        /// </summary>
        private JsonApiEntry RemoveNulls(JsonApiEntry data)
        {
            // data must be non-null, since its Type is read first. The third constructor argument
            // is passed as null instead of being copied from data, and Relationships is assigned
            // from data as it is.
            var newEntry = new JsonApiEntry(data.Type, data.Service, null, data.Action)
            {
                Relationships = data.Relationships
            };

            // Each key is read back through the entry's indexer, and only non-null values are
            // copied. For example, attributes {name: "X", size: null} yield an entry holding name
            // alone.
            foreach (var key in data.Attributes.Keys)
            {
                if (data[key] != null)
                {
                    newEntry.SetAttribute(key, data[key]);
                }
            }
            return newEntry;
        }
    }
}
