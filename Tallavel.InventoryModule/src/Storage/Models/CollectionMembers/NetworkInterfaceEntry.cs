/*
 * Gathers one network adapter's configuration and two per-second traffic counters in a single
 * SnapshotEntry, along with two further properties, OpenPorts and Pingable. Scalar values go
 * straight into the snapshot under their key. IPAddress and PhysicalAddress values are turned into
 * strings on write and come back through address-typed helpers on read, while address lists are
 * stored as the enumerables given. Id hashes ServiceName.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.InventoryModule.Utilities;

namespace Tallavel.InventoryModule.Storage.Models.CollectionMembers
{
    public class NetworkInterfaceEntry : SnapshotEntry
    {
        #region NetworkInterface PROPERTIES

        [SnapshotField("DefaultIPGateway")]
        public IPAddress DefaultIpGateway
        {
            get => GetSnapshotIpAddressValue("DefaultIPGateway");
            // Writes the text form of the address, or null when the address is null, because the
            // ?. operator stops before ToString is called.
            set => SetSnapshotValue(value?.ToString(), "DefaultIPGateway");
        }

        [SnapshotField("DHCPEnabled")]
        public bool? DhcpEnabled
        {
            get => GetSnapshotBoolValue("DHCPEnabled");
            set => SetSnapshotValue(value, "DHCPEnabled");
        }

        [SnapshotField("DHCPServer")]
        public IPAddress DhcpServer
        {
            get => GetSnapshotIpAddressValue("DHCPServer");
            set => SetSnapshotValue(value?.ToString(), "DHCPServer");
        }

        [SnapshotField("Description")]
        public string Description
        {
            get => GetSnapshotStringValue("Description");
            set => SetSnapshotValue(value, "Description");
        }

        [SnapshotField("DNSDomain")]
        public string DnsDomain
        {
            get => GetSnapshotStringValue("DNSDomain");
            set => SetSnapshotValue(value, "DNSDomain");
        }

        [SnapshotField("DNSServerSearchOrder")]
        public IEnumerable<IPAddress> DnsServerSearchOrder
        {
            // On set, the sequence object itself is stored; the getter asks for a list typed as
            // IPAddress.
            get => GetSnapshotListValue<IPAddress>("DNSServerSearchOrder");
            set => SetSnapshotValue(value, "DNSServerSearchOrder");
        }

        [SnapshotField("Index")]
        public uint? Index
        {
            get => GetSnapshotUIntValue("Index");
            set => SetSnapshotValue(value, "Index");
        }

        [SnapshotField("IPAddress")]
        public IEnumerable<IPAddress> IpAddress
        {
            get => GetSnapshotListValue<IPAddress>("IPAddress");
            set => SetSnapshotValue(value, "IPAddress");
        }

        [SnapshotField("NetConnectionID")]
        public string NetConnectionId
        {
            get => GetSnapshotStringValue("NetConnectionID");
            set => SetSnapshotValue(value, "NetConnectionID");
        }

        public IPAddress Ipv4Address
        {
            get => GetSnapshotIpAddressValue("IPv4Address");
            set => SetSnapshotValue(value, "IPv4Address");
        }

        [SnapshotField("IPEnabled")]
        public bool? IpEnabled
        {
            get => GetSnapshotBoolValue("IPEnabled");
            set => SetSnapshotValue(value, "IPEnabled");
        }

        [SnapshotField("IPSubnet")]
        public IEnumerable<object> IpSubnet
        {
            // Unlike the other lists, this one is untyped, so subnet entries come back as plain
            // objects.
            get => GetSnapshotListValue("IPSubnet");
            set => SetSnapshotValue(value, "IPSubnet");
        }

        [SnapshotField("MACAddress")]
        public PhysicalAddress MacAddress
        {
            get => GetSnapshotPhysicalAddressValue("MACAddress");
            // PhysicalAddress.ToString gives the bytes as uppercase hex digits with no separators,
            // so that is the stored form; null stays null.
            set => SetSnapshotValue(value?.ToString(), "MACAddress");
        }

        [SnapshotField("ServiceName")]
        public string ServiceName
        {
            get => GetSnapshotStringValue("ServiceName");
            set => SetSnapshotValue(value, "ServiceName");
        }

        #endregion

        #region NetworkPerformanceAdapter PROPERTIES

        [SnapshotField("BytesReceivedPersec")]
        public uint? BytesReceivedPersec
        {
            // Both counters are 32-bit unsigned, covering 0 to 4294967295.
            get => GetSnapshotUIntValue("BytesReceivedPersec");
            set => SetSnapshotValue(value, "BytesReceivedPersec");
        }

        [SnapshotField("BytesSentPersec")]
        public uint? BytesSentPersec
        {
            get => GetSnapshotUIntValue("BytesSentPersec");
            set => SetSnapshotValue(value, "BytesSentPersec");
        }

        #endregion

        #region OTHER PROPERTIES

        public IEnumerable<int> OpenPorts
        {
            // Ports are held as ints in a sequence, and no range check happens here.
            get => GetSnapshotListValue<int>("OpenPorts");
            set => SetSnapshotValue(value, "OpenPorts");
        }

        public bool? Pingable
        {
            get => GetSnapshotBoolValue("Pingable");
            set => SetSnapshotValue(value, "Pingable");
        }

        #endregion

        #region OTHER FUNCTIONALITY

        /// <summary>
        /// Hashes ServiceName. A null ServiceName throws NullReferenceException, and equal names
        /// give equal Ids.
        /// </summary>
        public int Id()
        {
            return ServiceName.GetHashCode();
        }

        #endregion
    }
}
