/*
 * Holds one record of process network usage as a SnapshotEntry. It carries the process and user
 * names, remote address and port, numeric codes for filter source, transport type and direction,
 * and byte and count totals. Each property reads and writes the snapshot under the key named in
 * its SnapshotField attribute.
 */
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.InventoryModule.Utilities;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Tallavel.InventoryModule.Storage.Models.CollectionMembers
{
    /// <summary>
    /// Excludes the whole class from code-coverage measurement.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class NetworkUsageDetection : SnapshotEntry
    {
        /// <summary>
        /// Unlike the other classes, the identifier here is a stored nullable Guid property rather
        /// than an Id() method that hashes a name.
        /// </summary>
        [SnapshotField("ID")]
        public Guid? Id
        {
            get => GetSnapshotGuidValue("ID");
            set => SetSnapshotValue(value, "ID");
        }

        [SnapshotField("ProcessName")]
        public string ProcessName
        {
            get => GetSnapshotStringValue("ProcessName");
            set => SetSnapshotValue(value, "ProcessName");
        }

        /// <summary>
        /// FilterSource, TransportType and Direction are stored as raw integers, and this class
        /// keeps no label table for them.
        /// </summary>
        [SnapshotField("FilterSource")]
        public int? FilterSource
        {
            get => GetSnapshotIntValue("FilterSource");
            set => SetSnapshotValue(value, "FilterSource");
        }

        [SnapshotField("TransportType")]
        public int? TransportType
        {
            get => GetSnapshotIntValue("TransportType");
            set => SetSnapshotValue(value, "TransportType");
        }

        [SnapshotField("RemoteAddress")]
        public string RemoteAddress
        {
            get => GetSnapshotStringValue("RemoteAddress");
            set => SetSnapshotValue(value, "RemoteAddress");
        }

        [SnapshotField("RemotePort")]
        public int? RemotePort
        {
            get => GetSnapshotIntValue("RemotePort");
            set => SetSnapshotValue(value, "RemotePort");
        }

        [SnapshotField("Direction")]
        public int? Direction
        {
            get => GetSnapshotIntValue("Direction");
            set => SetSnapshotValue(value, "Direction");
        }

        [SnapshotField("BytesSent")]
        public long? BytesSent
        {
            // Byte counts use signed 64-bit values, so totals above the int limit of about 2 GB
            // still fit.
            get => GetSnapshotLongValue("BytesSent");
            set => SetSnapshotValue(value, "BytesSent");
        }

        [SnapshotField("BytesTotal")]
        public long? BytesTotal
        {
            get => GetSnapshotLongValue("BytesTotal");
            set => SetSnapshotValue(value, "BytesTotal");
        }

        [SnapshotField("CountTotal")]
        public int? CountTotal
        {
            get => GetSnapshotIntValue("CountTotal");
            set => SetSnapshotValue(value, "CountTotal");
        }

        [SnapshotField("UserName")]
        public string UserName
        {
            get => GetSnapshotStringValue("UserName");
            set => SetSnapshotValue(value, "UserName");
        }
    }
}
