/*
 * Turns inventory snapshots into lists of JsonApiEntry objects. Convert(SnapshotDiff) emits one
 * device update entry, followed by create, delete and update entries for the added, removed and
 * updated parts of the diff. Convert(Snapshot) emits create entries only, and ConvertDevice emits
 * a lone device create entry. Both Convert overloads store the full scan in FullScanData, which
 * ConvertLogicalDisk reads to resolve disk indexes, so logical disk conversion depends on one of
 * them having run first. Per-item entries are produced by the serializer given to the constructor.
 */
using NLog;
using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.InventoryModule.Utilities.DataScrubber;
using Tallavel.Storage;
using Tallavel.Utilities;
using Tallavel.Utilities.JSON;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Tallavel.CloudInventoryModule.Utilities.DataManipulation
{
    public class CloudInventoryConverter : BaseConverter
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public CloudInventoryConverter(BaseSerializer serializer)
        {
            // Every per-item entry built in GatherData and ConvertPeripheral comes from this
            // serializer, so the choice of serializer decides the shape of the attributes.
            Serializer = serializer;
        }

        public override IList<JsonApiEntry> Convert(SnapshotDiff diff)
        {
            // diff.New is the complete new snapshot. The device attributes therefore describe the
            // whole machine, and logical disks from any part of the diff are looked up against the
            // full scan.
            FullScanData = diff.New;

            var outputList = new List<JsonApiEntry>();

            var device = new JsonApiEntry("device", "inventory", null, "update");
            SetDeviceAttributes(FullScanData, device);
            outputList.Add(device);

            // The output order is the device first, then created, deleted and updated items, with
            // each part in GatherData's category order.
            outputList.AddRange(GatherData(diff.Added, "create"));
            outputList.AddRange(GatherData(diff.Removed, "delete"));
            outputList.AddRange(GatherData(diff.Updated, "update"));

            return outputList;
        }

        public override IList<JsonApiEntry> Convert(Snapshot snap)
        {
            FullScanData = snap;

            var outputList = new List<JsonApiEntry>();
            // No device entry is produced here; ConvertDevice supplies it separately.
            outputList.AddRange(GatherData(snap, "create"));

            return outputList;
        }

        /// <summary>
        /// Does not touch FullScanData, so it can be called without a prior Convert.
        /// </summary>
        public IList<JsonApiEntry> ConvertDevice(Snapshot snap)
        {
            var outputList = new List<JsonApiEntry>();

            var device = new JsonApiEntry("device", "inventory", null, "create");
            SetDeviceAttributes(snap, device);
            outputList.Add(device);

            return outputList;
        }

        /// <summary>
        /// Categories are appended in a fixed order, memory slots first and software last, and all
        /// are tagged with the same action. Batteries, monitors and printers are not part of this
        /// list.
        /// </summary>
        public override List<JsonApiEntry> GatherData(Snapshot snap, string action = null)
        {
            var outputList = new List<JsonApiEntry>();

            outputList.AddRange(ConvertMemorySlot(snap, action));
            outputList.AddRange(ConvertNetworkInterface(snap, action));
            outputList.AddRange(ConvertNetworkUser(snap, action));
            outputList.AddRange(ConvertNetworkUsageDetections(snap, action));
            outputList.AddRange(ConvertPhysicalDisk(snap, action));
            outputList.AddRange(ConvertLogicalDisk(snap, action));
            outputList.AddRange(ConvertVideoController(snap, action));
            outputList.AddRange(ConvertSoftware(snap, action));

            return outputList;
        }

        /// <summary>
        /// Each attribute is written only when its source value is non-null, so a missing value is
        /// left out of the entry instead of being sent as null. Bios, ComputerSystem,
        /// OperatingSystem, Minidumps, Cpu, DeviceType, ComputerSystemProduct, MemorySlots and
        /// NetworkInterfaces must themselves be non-null, because their members are read without a
        /// guard.
        /// </summary>
        public void SetDeviceAttributes(Snapshot snap, JsonApiEntry entry)
        {
            if (snap.Bios.ReleaseDate != null)
            {
                entry.SetAttribute("bios_date", snap.Bios.ReleaseDate);
            }
            if (snap.Bios.SmbiosbiosVersion != null)
            {
                entry.SetAttribute("bios_version", snap.Bios.SmbiosbiosVersion);
            }
            if (snap.ComputerSystem.Description != null)
            {
                entry.SetAttribute("description", snap.ComputerSystem.Description);
            }
            if (snap.ComputerSystem.Domain != null)
            {
                entry.SetAttribute("domain", snap.ComputerSystem.Domain);
            }
            if (snap.ComputerSystem.DomainRole != null)
            {
                entry.SetAttribute("domain_role", snap.ComputerSystem.DomainRole);
            }
            if (snap.ComputerSystem.UserName != null)
            {
                entry.SetAttribute("last_user", snap.ComputerSystem.UserName);
            }
            if (snap.ComputerSystem.PrimaryOwnerName != null)
            {
                entry.SetAttribute("owner", snap.ComputerSystem.PrimaryOwnerName);
            }
            if (snap.ComputerSystem.Manufacturer != null)
            {
                entry.SetAttribute("manufacturer", snap.ComputerSystem.Manufacturer);
            }
            if (snap.ComputerSystem.TotalPhysicalMemory != null)
            {
                entry.SetAttribute("memory_total_size", snap.ComputerSystem.TotalPhysicalMemory);
            }
            if (snap.ComputerSystem.Model != null)
            {
                entry.SetAttribute("model", snap.ComputerSystem.Model);
            }
            if (snap.ComputerSystem.DNSHostname != null)
            {
                entry.SetAttribute("name", snap.ComputerSystem.DNSHostname);
            }
            if (snap.ComputerSystem.NumberOfProcessors != null)
            {
                entry.SetAttribute("number_of_processors", snap.ComputerSystem.NumberOfProcessors);
            }
            if (snap.OperatingSystem.LastBootUpTime != null)
            {
                entry.SetAttribute("online_at", snap.OperatingSystem.LastBootUpTime);
            }
            if (snap.OperatingSystem.InstallDate != null)
            {
                entry.SetAttribute("os_install_date", snap.OperatingSystem.InstallDate);
            }
            if (snap.OperatingSystem.Caption != null)
            {
                entry.SetAttribute("operating_system_name", snap.OperatingSystem.Caption);
            }
            if (snap.Minidumps.Count != null)
            {
                entry.SetAttribute("crash_count", snap.Minidumps.Count);
            }
            if (snap.Cpu.Name != null)
            {
                entry.SetAttribute("processor_type", snap.Cpu.Name);
            }
            if (snap.Bios.SerialNumber != null)
            {
                entry.SetAttribute("serial_number", snap.Bios.SerialNumber);
            }
            if (snap.DeviceType.Type != null)
            {
                entry.SetAttribute("type", snap.DeviceType.Type);
            }
            if (snap.ComputerSystemProduct.Uuid != null)
            {
                entry.SetAttribute("uuid", snap.ComputerSystemProduct.Uuid);
            }

            // agent_uuid is the agent's Guid as text, falling back to Guid.Empty when GlobalStore
            // has no instance. agent_entry_id is the string hash code of that same text.
            entry.SetAttribute("agent_uuid", GlobalStore.Instance?.Guid.ToString() ?? Guid.Empty.ToString());
            var uniqueId = GlobalStore.Instance?.Guid.ToString() ?? Guid.Empty.ToString();
            entry.SetAttribute("agent_entry_id", uniqueId.GetHashCode());

            int? memSlotCount = null;

            // The slot count comes from the first memory slot entry's MemoryDevices. A value above
            // 32 is replaced with 8, so 64 becomes 8 while 16 or 32 pass through unchanged. With
            // no entries the count stays null and memory_slot_count is not set.
            if (snap.MemorySlots.Entries.Count > 0)
            {
                memSlotCount = snap.MemorySlots.Entries.First().MemoryDevices;
                memSlotCount = memSlotCount > 32 ? 8 : memSlotCount;
            }

            if (memSlotCount != null)
            {
                entry.SetAttribute("memory_slot_count", memSlotCount);
            }

            var ipAddresses = new List<string>();
            var macAddresses = new List<string>();

            // Every address of every interface is collected in interface order. MAC addresses are
            // added only for interfaces that have one, formatted with colons by
            // PhysicalAddressUtility.
            foreach (var nic in snap.NetworkInterfaces.Entries)
            {
                foreach (var ip in nic.IpAddress)
                {
                    ipAddresses.Add(ip.ToString());
                }
                if (nic.MacAddress != null)
                {
                    macAddresses.Add(PhysicalAddressUtility.ToStringWithColons(nic.MacAddress));
                }
            }

            // Both lists are built above, so these attributes are written even when no interface
            // contributed a value.
            if (ipAddresses != null)
            {
                entry.SetAttribute("ip_addresses", ipAddresses);
            }
            if (macAddresses != null)
            {
                entry.SetAttribute("mac_addresses", macAddresses);
            }
        }
        
        /// <summary>
        /// Builds entries for batteries, desktop monitors and printers, skipping any item the
        /// serializer returns as null. Any exception drops everything gathered so far: it is logged
        /// and an empty list is returned.
        /// </summary>
        public List<JsonApiEntry> ConvertPeripheral(Snapshot snap, string action = null)
        {
            try
            {
                var outputList = new List<JsonApiEntry>();

                foreach (var battery in snap.Batteries.Entries)
                {
                    var entry = Serializer.SerializeBattery(battery, action);
                    if (entry != null)
                    {
                        outputList.Add(entry);
                    }

                }

                foreach (var monitor in snap.DesktopMonitors.Entries)
                {
                    var entry = Serializer.SerializeDesktopMonitor(monitor, action);
                    if (entry != null)
                    {
                        outputList.Add(entry);
                    }
                }

                // Printers are keyed by Name, and only the first printer with a given name is
                // serialized. For names A, B, A the output has entries for A and B only.
                var uniquePrinterKeys = new HashSet<string>();
                foreach (var printer in snap.Printers.Entries)
                {
                    if (uniquePrinterKeys.Contains(printer.Name))
                    {
                        continue;
                    }
                    uniquePrinterKeys.Add(printer.Name);
                    var entry = Serializer.SerializePrinter(printer, action);
                    if (entry != null)
                    {
                        outputList.Add(entry);
                    }
                }

                return outputList;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error occurred while converting data:");
                return new List<JsonApiEntry>();
            }
        }

        /// <summary>
        /// Converts the next snapshot's logical disks to JsonApiEntries
        /// </summary>
        /// <param name="snap">snapshot this comes from</param>
        /// <returns>list of JSON entries</returns>
        public override List<JsonApiEntry> ConvertLogicalDisk(Snapshot snap, string action = null)
        {
            // FullScanData must be set before this runs, normally by one of the Convert overloads.
            try
            {
                var outputList = new List<JsonApiEntry>();
                foreach (var entry in snap.LogicalDisks.Entries)
                {
                    // -1 is passed to the serializer when no physical disk in the full scan
                    // matches.
                    var hardDiskId = -1;
                    // The entry's DiskIndex is overwritten with that of the full-scan logical disk
                    // having the same Id. This changes the snapshot's own object; when several
                    // disks match the last one wins, and when none matches the entry keeps its own
                    // index.
                    foreach (var logDisk in FullScanData.LogicalDisks.Entries)
                    {
                        if (logDisk.Id() == entry.Id())
                        {
                            entry.DiskIndex = logDisk.DiskIndex;
                        }
                    }
                    // The physical disk whose Index equals that DiskIndex supplies hardDiskId. For
                    // example, a logical disk with DiskIndex 0 and a physical disk with Index 0
                    // and Id 5 gives 5. The last matching disk wins.
                    foreach (var disk in FullScanData.PhysicalDisks.Entries)
                    {
                        if (disk.Index == entry.DiskIndex)
                        {
                            hardDiskId = disk.Id();
                        }
                    }
                    outputList.Add(Serializer.SerializeLogicalDisk(entry, action, hardDiskId));
                }
                return outputList;
            }
            catch (Exception e)
            {
                // A failure on any one disk discards the whole list, so no logical disk entries
                // are emitted for this snapshot.
                _logger.Error(e, "Error occurred while converting data:");
                return new List<JsonApiEntry>();
            }
        }
    }
}
