namespace Tallavel.InventoryModule.Utilities.DataScrubber
{
    using System.Collections.Generic;
    using NLog;
    using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
    using Tallavel.Utilities.JSON;
    using OperatingSystem = Tallavel.InventoryModule.Storage.Models.OperatingSystem;

    /// <summary>
    /// Converts data from a <see cref="Snapshot"/> into a list of <see cref="JsonApiEntry"/>s; one for each model type of all the entries in their respective collections.
    /// </summary>
    public class BaseSerializer
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created on the first read of Instance and reused afterwards; nothing here resets it.
        /// </summary>
        private static BaseSerializer _instance;

        /// <summary>
        /// Protected, so only subclasses and Instance can construct one. A subclass constructed
        /// directly is a separate object and is never returned by Instance.
        /// </summary>
        protected BaseSerializer()
        {
        }

        /// <summary>
        /// Gets the singleton instance of the <see cref="BaseSerializer"/>.
        /// </summary>
        public static BaseSerializer Instance
        {
            // Always yields a plain BaseSerializer, not a subclass, so every Serialize call made
            // through it returns null.
            get
            {
                if (_instance != null)
                {
                    return _instance;
                }

                // Logged only when the instance is first created, not on later reads.
                _logger.Debug("New base serializer created");
                _instance = new BaseSerializer();

                return _instance;
            }
        }

        /// <summary>
        /// Converts <paramref name="operatingSystem"/> data into JSON format.
        /// </summary>
        /// <param name="operatingSystem">The data to convert.</param>
        /// <param name="args">Any other data needed for conversion.</param>
        /// <returns>The data formatted as a JsonApiEntry.</returns>
        public virtual JsonApiEntry SerializeOperatingSystem(OperatingSystem operatingSystem, params object[] args)
        {
            // Every method in this class returns null; a subclass overrides the ones it supports.
            // BaseConverter passes its action string as the only argument. Because that argument
            // is typed string, the expanded params form is used, so args always has length 1 and a
            // null action arrives as args[0] == null rather than args == null. Through Convert,
            // args[0] is "create", "delete" or "update".
            return null;
        }

        /// <summary>
        /// Converts <paramref name="antivirus"/> data into JSON format.
        /// </summary>
        /// <param name="antivirus">The data to convert.</param>
        /// <param name="args">Any other data needed for conversion.</param>
        /// <returns>The data formatted as a JsonApiEntry.</returns>
        public virtual JsonApiEntry SerializeAntivirus(Antivirus antivirus, params object[] args)
        {
            return null;
        }

        /// <summary>
        /// Converts <paramref name="stat"/> data into JSON format.
        /// </summary>
        /// <param name="stat">The data to convert.</param>
        /// <param name="args">Any other data needed for conversion.</param>
        /// <returns>The data formatted as a JsonApiEntry.</returns>
        public virtual JsonApiEntry SerializeStat(Stat stat, params object[] args)
        {
            return null;
        }

        /// <summary>
        /// Converts <paramref name="battery"/> data into JSON format.
        /// </summary>
        /// <param name="battery">The data to convert.</param>
        /// <param name="args">Any other data needed for conversion.</param>
        /// <returns>The data formatted as a JsonApiEntry.</returns>
        public virtual JsonApiEntry SerializeBattery(Battery battery, params object[] args)
        {
            return null;
        }

        /// <summary>
        /// Converts <paramref name="desktopMonitor"/> data into JSON format.
        /// </summary>
        /// <param name="desktopMonitor">The data to convert.</param>
        /// <param name="args">Any other data needed for conversion.</param>
        /// <returns>The data formatted as a JsonApiEntry.</returns>
        public virtual JsonApiEntry SerializeDesktopMonitor(DesktopMonitor desktopMonitor, params object[] args)
        {
            return null;
        }

        /// <summary>
        /// Converts <paramref name="eventEntry"/> data into JSON format.
        /// </summary>
        /// <param name="eventEntry">The data to convert.</param>
        /// <param name="args">Any other data needed for conversion.</param>
        /// <returns>The data formatted as a JsonApiEntry.</returns>
        public virtual JsonApiEntry SerializeEvent(Event eventEntry, params object[] args)
        {
            return null;
        }

        /// <summary>
        /// Converts <paramref name="hotfix"/> data into JSON format.
        /// </summary>
        /// <param name="hotfix">The data to convert.</param>
        /// <param name="args">Any other data needed for conversion.</param>
        /// <returns>The data formatted as a JsonApiEntry.</returns>
        public virtual JsonApiEntry SerializeHotfix(Hotfix hotfix, params object[] args)
        {
            return null;
        }

        /// <summary>
        /// Converts <paramref name="logicalDisk"/> data into JSON format.
        /// </summary>
        /// <param name="logicalDisk">The data to convert.</param>
        /// <param name="args">Any other data needed for conversion.</param>
        /// <returns>The data formatted as a JsonApiEntry.</returns>
        public virtual JsonApiEntry SerializeLogicalDisk(LogicalDisk logicalDisk, params object[] args)
        {
            return null;
        }

        /// <summary>
        /// Converts <paramref name="memorySlot"/> data into JSON format.
        /// </summary>
        /// <param name="memorySlot">The data to convert.</param>
        /// <param name="args">Any other data needed for conversion.</param>
        /// <returns>The data formatted as a JsonApiEntry.</returns>
        public virtual JsonApiEntry SerializeMemorySlot(MemorySlot memorySlot, params object[] args)
        {
            return null;
        }

        /// <summary>
        /// Converts <paramref name="networkInterface"/> data into JSON format.
        /// </summary>
        /// <param name="networkInterface">The data to convert.</param>
        /// <param name="args">Any other data needed for conversion.</param>
        /// <returns>The data formatted as a JsonApiEntry.</returns>
        public virtual JsonApiEntry SerializeNetworkInterfaceEntry(NetworkInterfaceEntry networkInterface, params object[] args)
        {
            return null;
        }

        /// <summary>
        /// Converts <paramref name="networkUser"/> data into JSON format.
        /// </summary>
        /// <param name="networkUser">The data to convert.</param>
        /// <param name="args">Any other data needed for conversion.</param>
        /// <returns>The data formatted as a JsonApiEntry.</returns>
        public virtual JsonApiEntry SerializeNetworkUser(NetworkUser networkUser, params object[] args)
        {
            // BaseConverter calls this once per distinct Name in a snapshot's network users.
            return null;
        }

        /// <summary>
        /// Converts <paramref name="detection"/> data into JSON format.
        /// </summary>
        /// <param name="detection">The data to convert.</param>
        /// <param name="args">Any other data needed for conversion.</param>
        /// <returns>The data formatted as a JsonApiEntry.</returns>
        public virtual List<JsonApiEntry> SerializeNetworkUsageDetection(NetworkUsageDetection detection, params object[] args)
        {
            // Returns a list because one detection may yield several entries. BaseConverter treats
            // null and an empty list alike as nothing to add.
            return null;
        }

        /// <summary>
        /// Converts <paramref name="openShare"/> data into JSON format.
        /// </summary>
        /// <param name="openShare">The data to convert.</param>
        /// <param name="args">Any other data needed for conversion.</param>
        /// <returns>The data formatted as a JsonApiEntry.</returns>
        public virtual JsonApiEntry SerializeOpenShare(OpenShare openShare, params object[] args)
        {
            return null;
        }

        /// <summary>
        /// Converts <paramref name="physicalDisk"/> data into JSON format.
        /// </summary>
        /// <param name="physicalDisk">The data to convert.</param>
        /// <param name="args">Any other data needed for conversion.</param>
        /// <returns>The data formatted as a JsonApiEntry.</returns>
        public virtual JsonApiEntry SerializePhysicalDisk(PhysicalDisk physicalDisk, params object[] args)
        {
            return null;
        }

        /// <summary>
        /// Converts <paramref name="printer"/> data into JSON format.
        /// </summary>
        /// <param name="printer">The data to convert.</param>
        /// <param name="args">Any other data needed for conversion.</param>
        /// <returns>The data formatted as a JsonApiEntry.</returns>
        public virtual JsonApiEntry SerializePrinter(Printer printer, params object[] args)
        {
            // BaseConverter calls this once per distinct printer Name in a snapshot, even if the
            // result is null.
            return null;
        }

        /// <summary>
        /// Converts <paramref name="product"/> data into JSON format.
        /// </summary>
        /// <param name="product">The data to convert.</param>
        /// <param name="args">Any other data needed for conversion.</param>
        /// <returns>The data formatted as a JsonApiEntry.</returns>
        public virtual JsonApiEntry SerializeProduct(Product product, params object[] args)
        {
            // BaseConverter calls this only for a non-empty product Name that no software
            // DisplayName or earlier product in the same snapshot has used.
            return null;
        }

        /// <summary>
        /// Converts <paramref name="service"/> data into JSON format.
        /// </summary>
        /// <param name="service">The data to convert.</param>
        /// <param name="args">Any other data needed for conversion.</param>
        /// <returns>The data formatted as a JsonApiEntry.</returns>
        public virtual JsonApiEntry SerializeService(Service service, params object[] args)
        {
            return null;
        }

        /// <summary>
        /// Converts <paramref name="share"/> data into JSON format.
        /// </summary>
        /// <param name="share">The data to convert.</param>
        /// <param name="args">Any other data needed for conversion.</param>
        /// <returns>The data formatted as a JsonApiEntry.</returns>
        public virtual JsonApiEntry SerializeShare(Share share, params object[] args)
        {
            return null;
        }

        /// <summary>
        /// Converts <paramref name="software"/> data into JSON format.
        /// </summary>
        /// <param name="software">The data to convert.</param>
        /// <param name="args">Any other data needed for conversion.</param>
        /// <returns>The data formatted as a JsonApiEntry.</returns>
        public virtual JsonApiEntry SerializeSoftware(Software software, params object[] args)
        {
            // BaseConverter calls this only for a non-empty DisplayName not seen earlier in the
            // same snapshot.
            return null;
        }

        /// <summary>
        /// Converts <paramref name="videoController"/> data into JSON format.
        /// </summary>
        /// <param name="videoController">The data to convert.</param>
        /// <param name="args">Any other data needed for conversion.</param>
        /// <returns>The data formatted as a JsonApiEntry.</returns>
        public virtual JsonApiEntry SerializeVideoController(VideoController videoController, params object[] args)
        {
            return null;
        }
    }
}
