/*
 * Maps the "ComputerSystem" section of a snapshot data model to typed properties covering the
 * machine's names, domain, manufacturer and model, owner, processor count, memory and primary
 * address. Construction through SnapshotEntry adds an empty "ComputerSystem" dictionary when none
 * exists, and each accessor reads or writes one key beneath it. Members that carry SnapshotField
 * take part in serialization, diffing, equality and hashing. Other members can only be reached
 * through their own getters and setters.
 */
using System.Collections;
using System.Collections.Generic;
using System.Net;
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.InventoryModule.Utilities;

namespace Tallavel.InventoryModule.Storage.Models
{
    public class ComputerSystem : SnapshotEntry
    {
        public static string[] Path = new[]
        {
            "ComputerSystem"
        };

        /// <summary>
        /// Read-only table from domain role codes 0 through 5 to readable names; it has no entry
        /// for any other code.
        /// </summary>
        private static readonly Dictionary<int, string> _domainRoleTypes = new Dictionary<int, string>
        {
            {0, "Standalone Workstation"},
            {1, "Member Workstation"},
            {2, "Standalone Server"},
            {3, "Member Server"},
            {4, "Backup Domain Controller"},
            {5, "Primary Domain Controller"},
        };
        
        public ComputerSystem(IDictionary<string, object> dataModel) : base(dataModel, Path)
        {
        }

        [SnapshotField("Description")]
        public string Description
        {
            get { return GetSnapshotStringValue("Description"); }
            set { SetSnapshotValue(value, "Description"); }
        }

        [SnapshotField("DistinguishedName")]
        public string DistinguishedName
        {
            get { return GetSnapshotStringValue("DistinguishedName"); }
            set { SetSnapshotValue(value, "DistinguishedName"); }
        }

        [SnapshotField("DNSHostname")]
        public string DNSHostname
        {
            get { return GetSnapshotStringValue("DNSHostname"); }
            set { SetSnapshotValue(value, "DNSHostname"); }
        }

        [SnapshotField("Domain")]
        public string Domain
        {
            get { return GetSnapshotStringValue("Domain"); }
            set { SetSnapshotValue(value, "Domain"); }
        }

        /// <summary>
        /// DomainRole has no SnapshotField attribute, so Serialize leaves it out and GetDiff,
        /// Equals and GetHashCode never compare it. The setter still stores it under "DomainRole"
        /// and sets HasData.
        /// </summary>
        public int? DomainRole
        {
            get { return GetSnapshotIntValue("DomainRole"); }
            set { SetSnapshotValue(value, "DomainRole"); }
        }

        [SnapshotField("HostName")]
        public string HostName
        {
            get { return GetSnapshotStringValue("HostName"); }
            set { SetSnapshotValue(value, "HostName"); }
        }

        [SnapshotField("Manufacturer")]
        public string Manufacturer
        {
            get { return GetSnapshotStringValue("Manufacturer"); }
            set { SetSnapshotValue(value, "Manufacturer"); }
        }

        [SnapshotField("Model")]
        public string Model
        {
            get { return GetSnapshotStringValue("Model"); }
            set { SetSnapshotValue(value, "Model"); }
        }

        [SnapshotField("Name")]
        public string Name
        {
            get { return GetSnapshotStringValue("Name"); }
            set { SetSnapshotValue(value, "Name"); }
        }

        [SnapshotField("NumberOfProcessors")]
        public int? NumberOfProcessors
        {
            get { return GetSnapshotIntValue("NumberOfProcessors"); }
            set { SetSnapshotValue(value, "NumberOfProcessors"); }
        }

        [SnapshotField("PrimaryIpAddress")]
        public IPAddress PrimaryIpAddress
        {
            // The stored value is turned into an IPAddress by the IpAddress extension. When
            // SnapshotEntry compares two entries, IPAddress equality is by address value, not by
            // instance.
            get { return GetSnapshotIpAddressValue("PrimaryIpAddress"); }
            set { SetSnapshotValue(value, "PrimaryIpAddress"); }
        }

        [SnapshotField("PrimaryOwnerName")]
        public string PrimaryOwnerName
        {
            get { return GetSnapshotStringValue("PrimaryOwnerName"); }
            set { SetSnapshotValue(value, "PrimaryOwnerName"); }
        }

        [SnapshotField("TotalPhysicalMemory")]
        public ulong? TotalPhysicalMemory
        {
            // Read through NullableULong, so the getter returns the full unsigned 64-bit range
            // rather than a signed type.
            get { return GetSnapshotULongValue("TotalPhysicalMemory"); }
            set { SetSnapshotValue(value, "TotalPhysicalMemory"); }
        }

        [SnapshotField("UserName")]
        public string UserName
        {
            get { return GetSnapshotStringValue("UserName"); }
            set { SetSnapshotValue(value, "UserName"); }
        }
    }
}
