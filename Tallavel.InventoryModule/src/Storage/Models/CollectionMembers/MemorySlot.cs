/*
 * Describes one memory slot or module as a SnapshotEntry, storing each reading under a string key
 * through the base helpers. MemoryType holds a numeric code that TypeVal turns into a display
 * string through a static table keyed by the private MemoryTypes enum, so the enum numbers and the
 * table strings must stay in step. Id hashes UniqueIdentifier to an integer. One constructor
 * forwards a data model and path to the base, and the other takes nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.InventoryModule.Utilities;

namespace Tallavel.InventoryModule.Storage.Models.CollectionMembers
{
    public class MemorySlot : SnapshotEntry
    {
        #region ComparableEntry IMPLEMENTATION

        public MemorySlot(IDictionary<string, object> dataModel, string[] path) : base(dataModel, path)
        {
        }

        #endregion

        public MemorySlot()
        {
        }

        #region MemorySlot PROPERTIES

        [SnapshotField("DeviceLocator")]
        public string DeviceLocator
        {
            get => GetSnapshotStringValue("DeviceLocator");
            set => SetSnapshotValue(value, "DeviceLocator");
        }

        [SnapshotField("Name")]
        public string Name
        {
            get => GetSnapshotStringValue("Name");
            set => SetSnapshotValue(value, "Name");
        }

        [SnapshotField("Status")]
        public string Status
        {
            get => GetSnapshotStringValue("Status");
            set => SetSnapshotValue(value, "Status");
        }

        [SnapshotField("UniqueIdentifier")]
        public string UniqueIdentifier
        {
            get => GetSnapshotStringValue("UniqueIdentifier");
            set => SetSnapshotValue(value, "UniqueIdentifier");
        }

        [SnapshotField("MemoryType")]
        public int? MemoryType // Index of _memoryTypeCodes
        {
            // A missing value reads back as 0 rather than null, so the getter never returns null
            // even though the type is nullable; 0 maps to "Unknown" in the table.
            get => GetSnapshotIntValue("MemoryType") ?? 0;
            set => SetSnapshotValue(value, "MemoryType");
        }

        [SnapshotField("Speed")]
        public int? Speed
        {
            get => GetSnapshotIntValue("Speed");
            set => SetSnapshotValue(value, "Speed");
        }

        [SnapshotField("Capacity")]
        public long? Capacity
        {
            // Capacity and MaxCapacity use the signed 64-bit helper, so byte counts beyond int
            // range fit.
            get => GetSnapshotLongValue("Capacity");
            set => SetSnapshotValue(value, "Capacity");
        }

        [SnapshotField("MaxCapacity")]
        public long? MaxCapacity
        {
            get => GetSnapshotLongValue("MaxCapacity");
            set => SetSnapshotValue(value, "MaxCapacity");
        }

        [SnapshotField("MemoryDevices")]
        public ushort? MemoryDevices
        {
            get => GetSnapshotUShortValue("MemoryDevices");
            set => SetSnapshotValue(value, "MemoryDevices");
        }

        #endregion

        #region VALUE INTERPRETIONS

        /// <summary>
        /// Because the getter already turns a missing value into 0, this line sees 0 in that case
        /// too. Traces: 24 gives "DDR3", 0 or a missing value gives "Unknown", and 26 or any other
        /// unlisted code gives null because TryGetValue leaves title unset.
        /// </summary>
        [SnapshotField("TypeVal")]
        public string TypeVal()
        {
            int val = MemoryType ?? 0;
            _memoryTypeCodes.TryGetValue(val, out var title);
            return title;
        }

        #endregion

        #region OTHER FUNCTIONALITY

        /// <summary>
        /// Hashes UniqueIdentifier. A null identifier throws NullReferenceException, and equal
        /// identifiers always give equal Ids.
        /// </summary>
        public int Id()
        {
            return UniqueIdentifier.GetHashCode();
        }

        #endregion

        #region CONSTANTS

        /// <summary>
        /// The initializer adds entries one by one, so a repeated key would throw ArgumentException
        /// when the type is first initialised. The strings are written out here rather than read
        /// from the enum's Description attributes, so both must be edited together.
        /// </summary>
        private static readonly Dictionary<int, string> _memoryTypeCodes = new Dictionary<int, string>
        {
            { (int) MemoryTypes.Unknown, "Unknown" },
            { (int) MemoryTypes.Other, "Other" },
            { (int) MemoryTypes.Dram, "DRAM" },
            { (int) MemoryTypes.SynchronousDram, "SynchronousDRAM" },
            { (int) MemoryTypes.CacheDram, "CacheDRAM" },
            { (int) MemoryTypes.Edo, "EDO" },
            { (int) MemoryTypes.Edram, "EDRAM" },
            { (int) MemoryTypes.Vram, "VRAM" },
            { (int) MemoryTypes.Sram, "SRAM" },
            { (int) MemoryTypes.Ram, "RAM" },
            { (int) MemoryTypes.Rom, "ROM" },
            { (int) MemoryTypes.Flash, "Flash" },
            { (int) MemoryTypes.Eeprom, "EEPROM" },
            { (int) MemoryTypes.Feprom, "FEPROM" },
            { (int) MemoryTypes.Eprom, "EPROM" },
            { (int) MemoryTypes.Cdram, "CDRAM" },
            { (int) MemoryTypes.ThreeDram, "3DRAM" },
            { (int) MemoryTypes.Sdram, "SDRAM" },
            { (int) MemoryTypes.Sgram, "SGRAM" },
            { (int) MemoryTypes.Rdram, "RDRAM" },
            { (int) MemoryTypes.Ddr, "DDR" },
            { (int) MemoryTypes.Ddr2, "DDR2" },
            { (int) MemoryTypes.Ddr2FbDimm, "DDR2 FB-DIMM" },
            { (int) MemoryTypes.Error, "Error" },
            { (int) MemoryTypes.Ddr3, "DDR3" },
            { (int) MemoryTypes.Fbd2, "FBD2" }
        };

        /// <summary>
        /// Nested and private, so these names exist only inside this class. The values 0 to 25 are
        /// contiguous, and each one has exactly one table entry.
        /// </summary>
        enum MemoryTypes
        {
            Unknown = 0,
            Other = 1,
            Dram = 2,
            SynchronousDram = 3,
            CacheDram = 4,
            Edo = 5,
            Edram = 6,
            Vram = 7,
            Sram = 8,
            Ram = 9,
            Rom = 10,
            Flash = 11,
            Eeprom = 12,
            Feprom = 13,
            Eprom = 14,
            Cdram = 15,
            [Description("3DRAM")]
            ThreeDram = 16,
            Sdram = 17,
            Sgram = 18,
            Rdram = 19,
            Ddr = 20,
            Ddr2 = 21,
            [Description("DDR2 FB-DIMM")]
            Ddr2FbDimm = 22,
            Error = 23,
            Ddr3 = 24,
            Fbd2 = 25
        }
        #endregion
    }
}
