namespace Tallavel.InventoryModule.Utilities.DataScrubber
{
    using System;
    using System.Collections.Generic;
    using NLog;
    using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
    using Tallavel.InventoryModule.Storage.Snapshots;
    using Tallavel.Utilities.Api;
    using Tallavel.Utilities.JSON;
    using OperatingSystem = Tallavel.InventoryModule.Storage.Models.OperatingSystem;

    /// <summary>
    /// Gathers all the information from the full scan and serializes it into JSON
    /// </summary>
    public class BaseConverter : Converter
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set by both Convert overloads before any category is gathered. ConvertSoftware reads its
        /// operating-system caption as a fallback. Calling GatherData directly keeps whatever value
        /// an earlier Convert left here.
        /// </summary>
        protected Snapshot FullScanData;
        /// <summary>
        /// Not assigned in this class, so it must be set before any Convert call. While it is null,
        /// every category throws inside its own try and comes back empty.
        /// </summary>
        protected BaseSerializer Serializer;

        /// <inheritdoc/>
        public override IList<JsonApiEntry> Convert(SnapshotDiff diff)
        {
            // diff.New is the complete new snapshot, whereas Added, Removed and Updated hold only
            // the changed members. It must be stored before GatherData runs so the
            // operating-system caption fallback sees the current scan.
            this.FullScanData = diff.New;
            var entries = new List<JsonApiEntry>();

            // Output order is fixed: all creates, then deletes, then updates. Each group follows
            // GatherData's category order.
            entries.AddRange(this.GatherData(diff.Added, "create"));
            entries.AddRange(this.GatherData(diff.Removed, "delete"));
            entries.AddRange(this.GatherData(diff.Updated, "update"));

            return entries;
        }

        /// <inheritdoc/>
        public override IList<JsonApiEntry> Convert(Snapshot snap)
        {
            // For a full scan the fallback source is the snapshot itself, so the caption fallback
            // in ConvertSoftware leaves a null caption null.
            this.FullScanData = snap;
            var entries = new List<JsonApiEntry>();

            // The device entry always comes first, ahead of every category entry. It is added even
            // when every category yields nothing.
            var device = new JsonApiEntry("device", "inventory", null, "create");
            entries.Add(device);
            // Every category entry of a full scan is sent with action "create".
            entries.AddRange(this.GatherData(snap, "create"));
            return entries;
        }

        /// <summary>
        /// Gathers all the data from the snapshot for easier conversion and readability
        /// </summary>
        /// <param name="snap">snapshot to gather data from</param>
        /// <param name="action">action to specify what the device-agent should do</param>
        /// <returns>The serialized data ready for the device-agent</returns>
        public virtual List<JsonApiEntry> GatherData(Snapshot snap, string action = null)
        {
            // Categories run in this fixed order and each one catches its own exceptions. A
            // failing category drops only its own entries, and the rest are still returned. The
            // operating-system entry is produced inside ConvertSoftware, after software and
            // products.
            var entries = new List<JsonApiEntry>();
            entries.AddRange(this.ConvertAntivirus(snap, action));
            entries.AddRange(this.ConvertStat(snap, action));
            entries.AddRange(this.ConvertBattery(snap, action));
            entries.AddRange(this.ConvertDesktopMonitor(snap, action));
            entries.AddRange(this.ConvertLogicalDisk(snap, action));
            entries.AddRange(this.ConvertEvent(snap, action));
            entries.AddRange(this.ConvertHotfix(snap, action));
            entries.AddRange(this.ConvertMemorySlot(snap, action));
            entries.AddRange(this.ConvertNetworkInterface(snap, action));
            entries.AddRange(this.ConvertNetworkUser(snap, action));
            entries.AddRange(this.ConvertNetworkUsageDetections(snap, action));
            entries.AddRange(this.ConvertOpenShare(snap, action));
            entries.AddRange(this.ConvertPhysicalDisk(snap, action));
            entries.AddRange(this.ConvertPrinter(snap, action));
            entries.AddRange(this.ConvertService(snap, action));
            entries.AddRange(this.ConvertShare(snap, action));
            entries.AddRange(this.ConvertSoftware(snap, action));
            entries.AddRange(this.ConvertVideoController(snap, action));
            return entries;
        }

        /// <summary>
        /// Converts all antivirus entries from the store data into JSON format.
        /// </summary>
        /// <param name="snap">snapshot of the store data</param>
        /// <param name="action">action to specify what the device-agent should do</param>
        /// <returns>The serialized data ready for the device-agent</returns>
        public virtual List<JsonApiEntry> ConvertAntivirus(Snapshot snap, string action = null)
        {
            // Every Convert method follows this pattern. An exception anywhere in the loop
            // discards the entries already built for that category and returns an empty list
            // rather than partial results.
            try
            {
                var serializedData = new List<JsonApiEntry>();

                foreach (var antivirus in snap.Antiviruses.Entries)
                {
                    var serializedAntivirus = this.Serializer.SerializeAntivirus(antivirus, action);
                    // Null results are skipped. The base serializer returns null for every type,
                    // so with it this yields an empty list.
                    if (serializedAntivirus != null)
                    {
                        serializedData.Add(serializedAntivirus);
                    }
                }

                return serializedData;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error occurred while converting antivirus data:");
                return new List<JsonApiEntry>();
            }
        }

        /// <summary>
        /// Converts all stat entries from the store data into JSON format.
        /// </summary>
        /// <param name="snap">snapshot of the store data</param>
        /// <param name="action">action to specify what the device-agent should do</param>
        /// <returns>The serialized data ready for the device-agent</returns>
        public virtual List<JsonApiEntry> ConvertStat(Snapshot snap, string action = null)
        {
            try
            {
                var serializedData = new List<JsonApiEntry>();

                foreach (var stat in snap.Stats.Entries)
                {
                    var serializedStat = this.Serializer.SerializeStat(stat, action);
                    if (serializedStat != null)
                    {
                        serializedData.Add(serializedStat);
                    }
                }

                return serializedData;
            }
            catch (Exception ex)
            {
                // Only the stat and net-detection categories also report their exceptions to
                // telemetry; the others only log.
                TelemetryApi.Instance.SendException(ex);
                _logger.Error(ex, "Error occurred while converting stat data:");
                return new List<JsonApiEntry>();
            }
        }

        /// <summary>
        /// Converts all batteries entries from the store data into JSON format.
        /// </summary>
        /// <param name="snap">snapshot of the store data</param>
        /// <param name="action">action to specify what the device-agent should do</param>
        /// <returns>The serialized data ready for the device-agent</returns>
        public virtual List<JsonApiEntry> ConvertBattery(Snapshot snap, string action = null)
        {
            try
            {
                var serializedData = new List<JsonApiEntry>();

                foreach (var battery in snap.Batteries.Entries)
                {
                    var serializedBattery = this.Serializer.SerializeBattery(battery, action);
                    if (serializedBattery != null)
                    {
                        serializedData.Add(serializedBattery);
                    }
                }

                return serializedData;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error occurred while converting battery data:");
                return new List<JsonApiEntry>();
            }
        }

        /// <summary>
        /// Converts all desktop-monitor entries from the store data into JSON format.
        /// </summary>
        /// <param name="snap">snapshot of the store data</param>
        /// <param name="action">action to specify what the device-agent should do</param>
        /// <returns>The serialized data ready for the device-agent</returns>
        public virtual List<JsonApiEntry> ConvertDesktopMonitor(Snapshot snap, string action = null)
        {
            try
            {
                var serializedData = new List<JsonApiEntry>();

                foreach (var monitor in snap.DesktopMonitors.Entries)
                {
                    var serializedMonitor = this.Serializer.SerializeDesktopMonitor(monitor, action);
                    if (serializedMonitor != null)
                    {
                        serializedData.Add(serializedMonitor);
                    }
                }

                return serializedData;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error occurred while converting desktop-monitor data:");
                return new List<JsonApiEntry>();
            }
        }

        /// <summary>
        /// Converts all disk-volume entries from the store data into JSON format.
        /// </summary>
        /// <param name="snap">snapshot of the store data</param>
        /// <param name="action">action to specify what the device-agent should do</param>
        /// <returns>The serialized data ready for the device-agent</returns>
        public virtual List<JsonApiEntry> ConvertLogicalDisk(Snapshot snap, string action = null)
        {
            try
            {
                var serializedData = new List<JsonApiEntry>();

                foreach (var logicalDisk in snap.LogicalDisks.Entries)
                {
                    serializedData.Add(this.Serializer.SerializeLogicalDisk(logicalDisk, action));
                }

                return serializedData;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error occurred while converting disk-volume data:");
                return new List<JsonApiEntry>();
            }
        }

        /// <summary>
        /// Converts all events entries from the store data into JSON format.
        /// </summary>
        /// <param name="snap">snapshot of the store data</param>
        /// <param name="action">action to specify what the device-agent should do</param>
        /// <returns>The serialized data ready for the device-agent</returns>
        public virtual List<JsonApiEntry> ConvertEvent(Snapshot snap, string action = null)
        {
            try
            {
                var serializedData = new List<JsonApiEntry>();
                foreach (var eventEntry in snap.Events.Entries)
                {
                    var serializedEvent = this.Serializer.SerializeEvent(eventEntry, action);
                    if (serializedEvent != null)
                    {
                        serializedData.Add(serializedEvent);
                    }
                }

                return serializedData;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error occurred while converting event data:");
                return new List<JsonApiEntry>();
            }
        }

        /// <summary>
        /// Converts all hotfix entries from the store data into JSON format.
        /// </summary>
        /// <param name="snap">snapshot of the store data</param>
        /// <param name="action">action to specify what the device-agent should do</param>
        /// <returns>The serialized data ready for the device-agent</returns>
        public virtual List<JsonApiEntry> ConvertHotfix(Snapshot snap, string action = null)
        {
            try
            {
                var serializedData = new List<JsonApiEntry>();

                foreach (var hotfix in snap.Hotfixes.Entries)
                {
                    var serializedHotfix = this.Serializer.SerializeHotfix(hotfix, action);
                    if (serializedHotfix != null)
                    {
                        serializedData.Add(serializedHotfix);
                    }
                }

                return serializedData;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error occurred while converting hotfix data:");
                return new List<JsonApiEntry>();
            }
        }

        /// <summary>
        /// Converts all memory-slot entries from the store data into JSON format.
        /// </summary>
        /// <param name="snap">snapshot of the store data</param>
        /// <param name="action">action to specify what the device-agent should do</param>
        /// <returns>The serialized data ready for the device-agent</returns>
        public virtual List<JsonApiEntry> ConvertMemorySlot(Snapshot snap, string action = null)
        {
            try
            {
                var serializedData = new List<JsonApiEntry>();

                foreach (var memorySlot in snap.MemorySlots.Entries)
                {
                    var serializedMemorySlot = this.Serializer.SerializeMemorySlot(memorySlot, action);
                    if (serializedMemorySlot != null)
                    {
                        serializedData.Add(serializedMemorySlot);
                    }
                }

                return serializedData;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error occurred while converting memory-slot data:");
                return new List<JsonApiEntry>();
            }
        }

        /// <summary>
        /// Converts all network-interface entries from the store data into JSON format.
        /// </summary>
        /// <param name="snap">snapshot of the store data</param>
        /// <param name="action">action to specify what the device-agent should do</param>
        /// <returns>The serialized data ready for the device-agent</returns>
        public virtual List<JsonApiEntry> ConvertNetworkInterface(Snapshot snap, string action = null)
        {
            try
            {
                var serializedData = new List<JsonApiEntry>();

                foreach (var networkInterface in snap.NetworkInterfaces.Entries)
                {
                    var serializedNetworkInterface = this.Serializer.SerializeNetworkInterfaceEntry(networkInterface, action);
                    if (serializedNetworkInterface != null)
                    {
                        serializedData.Add(serializedNetworkInterface);
                    }
                }

                return serializedData;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error occurred while converting network-interface data:");
                return new List<JsonApiEntry>();
            }
        }

        /// <summary>
        /// Converts all network-user entries from the store data into JSON format.
        /// </summary>
        /// <param name="snap">snapshot of the store data</param>
        /// <param name="action">action to specify what the device-agent should do</param>
        /// <returns>The serialized data ready for the device-agent</returns>
        public virtual List<JsonApiEntry> ConvertNetworkUser(Snapshot snap, string action = null)
        {
            try
            {
                var serializedData = new List<JsonApiEntry>();
                // Deduplicates by Name with the default case-sensitive string comparer. The first
                // user of a name is kept and later ones are skipped, so "Admin" and "admin" both
                // produce entries. A null Name counts as one key, so only the first such user is
                // kept.
                var users = new HashSet<string>();

                foreach (var networkUser in snap.NetworkUsers.Entries)
                {
                    if (!users.Contains(networkUser.Name))
                    {
                        serializedData.Add(this.Serializer.SerializeNetworkUser(networkUser, action));
                        users.Add(networkUser.Name);
                    }
                }

                return serializedData;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error occurred while converting network-user data:");
                return new List<JsonApiEntry>();
            }
        }

        /// <summary>
        /// Converts all net-detection entries from the store data into JSON format.
        /// </summary>
        /// <param name="snap">snapshot of the store data</param>
        /// <param name="action">action to specify what the device-agent should do</param>
        /// <returns>The serialized data ready for the device-agent</returns>
        public virtual List<JsonApiEntry> ConvertNetworkUsageDetections(Snapshot snap, string action = null)
        {
            try
            {
                var serializedData = new List<JsonApiEntry>();

                foreach (var detection in snap.NetworkUsageDetections.Entries)
                {
                    // One detection may map to several entries. A null or empty list adds nothing;
                    // otherwise all entries are appended in the order returned.
                    var serializedDetections = this.Serializer.SerializeNetworkUsageDetection(detection, action);

                    if (serializedDetections != null && serializedDetections.Count > 0)
                    {
                        foreach (var serializedDetection in serializedDetections)
                        {
                            serializedData.Add(serializedDetection);
                        }
                    }
                }

                return serializedData;
            }
            catch (Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
                _logger.Error(ex, "Error occurred while converting net-detection data:");
                return new List<JsonApiEntry>();
            }
        }

        /// <summary>
        /// Converts all open-share entries from the store data into JSON format.
        /// </summary>
        /// <param name="snap">snapshot of the store data</param>
        /// <param name="action">action to specify what the device-agent should do</param>
        /// <returns>The serialized data ready for the device-agent</returns>
        public virtual List<JsonApiEntry> ConvertOpenShare(Snapshot snap, string action = null)
        {
            try
            {
                var serializedData = new List<JsonApiEntry>();

                foreach (var openShare in snap.OpenShares.Entries)
                {
                    var serializedOpenShare = this.Serializer.SerializeOpenShare(openShare, action);
                    if (serializedOpenShare != null)
                    {
                        serializedData.Add(serializedOpenShare);
                    }
                }

                return serializedData;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error occurred while converting open-share data:");
                return new List<JsonApiEntry>();
            }
        }

        /// <summary>
        /// Converts all physical-disk entries from the store data into JSON format.
        /// </summary>
        /// <param name="snap">snapshot of the store data</param>
        /// <param name="action">action to specify what the device-agent should do</param>
        /// <returns>The serialized data ready for the device-agent</returns>
        public virtual List<JsonApiEntry> ConvertPhysicalDisk(Snapshot snap, string action = null)
        {
            try
            {
                var serializedData = new List<JsonApiEntry>();

                foreach (var physicalDisk in snap.PhysicalDisks.Entries)
                {
                    var serializedPhysicalDisk = this.Serializer.SerializePhysicalDisk(physicalDisk, action);
                    if (serializedPhysicalDisk != null)
                    {
                        serializedData.Add(serializedPhysicalDisk);
                    }
                }

                return serializedData;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error occurred while converting physical-disk data:");
                return new List<JsonApiEntry>();
            }
        }

        /// <summary>
        /// Converts all printer entries from the store data into JSON format.
        /// </summary>
        /// <param name="snap">snapshot of the store data</param>
        /// <param name="action">action to specify what the device-agent should do</param>
        /// <returns>The serialized data ready for the device-agent</returns>
        public virtual List<JsonApiEntry> ConvertPrinter(Snapshot snap, string action = null)
        {
            try
            {
                var serializedData = new List<JsonApiEntry>();
                // Printers are deduplicated by Name in the same way as network users. The name is
                // recorded even when the serializer returns null, so a later printer with the same
                // name is not tried again.
                var printers = new HashSet<string>();

                foreach (var printer in snap.Printers.Entries)
                {
                    if (!printers.Contains(printer.Name))
                    {
                        var serializedPrinter = this.Serializer.SerializePrinter(printer, action);
                        if (serializedPrinter != null)
                        {
                            serializedData.Add(serializedPrinter);
                        }

                        printers.Add(printer.Name);
                    }
                }

                return serializedData;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error occurred while converting printer data:");
                return new List<JsonApiEntry>();
            }
        }

        /// <summary>
        /// Converts all service entries from the store data into JSON format.
        /// </summary>
        /// <param name="snap">snapshot of the store data</param>
        /// <param name="action">action to specify what the device-agent should do</param>
        /// <returns>The serialized data ready for the device-agent</returns>
        public virtual List<JsonApiEntry> ConvertService(Snapshot snap, string action = null)
        {
            try
            {
                var serializedData = new List<JsonApiEntry>();
                foreach (var service in snap.Services.Entries)
                {
                    var serializedService = this.Serializer.SerializeService(service, action);
                    if (serializedService != null)
                    {
                        serializedData.Add(serializedService);
                    }
                }

                return serializedData;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error occurred while converting service data:");
                return new List<JsonApiEntry>();
            }
        }

        /// <summary>
        /// Converts all share entries from the store data into JSON format.
        /// </summary>
        /// <param name="snap">snapshot of the store data</param>
        /// <param name="action">action to specify what the device-agent should do</param>
        /// <returns>The serialized data ready for the device-agent</returns>
        public virtual List<JsonApiEntry> ConvertShare(Snapshot snap, string action = null)
        {
            try
            {
                var serializedData = new List<JsonApiEntry>();

                foreach (var share in snap.Shares.Entries)
                {
                    serializedData.Add(this.Serializer.SerializeShare(share, action));
                }

                return serializedData;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error occurred while converting share data:");
                return new List<JsonApiEntry>();
            }
        }

        /// <summary>
        /// Converts all softwares entries from the store data into JSON format.
        /// </summary>
        /// <param name="snap">snapshot of the store data</param>
        /// <param name="action">action to specify what the device-agent should do</param>
        /// <returns>The serialized data ready for the device-agent</returns>
        public virtual List<JsonApiEntry> ConvertSoftware(Snapshot snap, string action = null)
        {
            try
            {
                var serializedData = new List<JsonApiEntry>();
                // Software and products share this one set, keyed on DisplayName and Name.
                // Software runs first, so given a software DisplayName "Foo" and a product Name
                // "Foo", only the software entry is emitted. Null or empty names are never emitted
                // and never recorded.
                var addedSoftwares = new HashSet<string>();

                foreach (var software in snap.Softwares.Entries)
                {
                    // Contains runs before the empty check. HashSet accepts a null key, so a null
                    // DisplayName does not throw here.
                    if (!addedSoftwares.Contains(software.DisplayName) && !string.IsNullOrEmpty(software.DisplayName))
                    {
                        serializedData.Add(this.Serializer.SerializeSoftware(software, action));
                        addedSoftwares.Add(software.DisplayName);
                    }
                }

                foreach (var product in snap.Products.Entries)
                {
                    // Products only fill in names that no software entry or earlier product has
                    // already used.
                    if (!addedSoftwares.Contains(product.Name) && !string.IsNullOrEmpty(product.Name))
                    {
                        serializedData.Add(this.Serializer.SerializeProduct(product, action));
                        addedSoftwares.Add(product.Name);
                    }
                }

                // The operating-system entry is appended last, and only when the snapshot reports
                // data for it. The caption fallback writes into snap itself, so the passed
                // snapshot keeps the filled-in caption after this call.
                if (snap.OperatingSystem.HasData)
                {
                    // A diff's partial snapshot names the operating system only when its caption changed.
                    snap.OperatingSystem.Caption ??= this.FullScanData.OperatingSystem.Caption;
                    serializedData.Add(this.Serializer.SerializeOperatingSystem(snap.OperatingSystem, action));
                }
                return serializedData;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error occurred while converting software data:");
                return new List<JsonApiEntry>();
            }
        }

        /// <summary>
        /// Converts all video-controller entries from the store data into JSON format.
        /// </summary>
        /// <param name="snap">snapshot of the store data</param>
        /// <param name="action">action to specify what the device-agent should do</param>
        /// <returns>The serialized data ready for the device-agent</returns>
        public virtual List<JsonApiEntry> ConvertVideoController(Snapshot snap, string action = null)
        {
            try
            {
                var serializedData = new List<JsonApiEntry>();
                foreach (var videoController in snap.VideoControllers.Entries)
                {
                    var serializedVideoController = this.Serializer.SerializeVideoController(videoController, action);
                    if (serializedVideoController != null)
                    {
                        serializedData.Add(serializedVideoController);
                    }
                }

                return serializedData;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error occurred while converting video-controller data:");
                return new List<JsonApiEntry>();
            }
        }
    }
}
