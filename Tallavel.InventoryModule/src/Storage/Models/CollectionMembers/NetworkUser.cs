/*
 * Holds one user account as a SnapshotEntry: name, logon count, full name, user type, last logon
 * time and home directory, each read and written under its own key.
 */
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.InventoryModule.Utilities;
using System;

namespace Tallavel.InventoryModule.Storage.Models.CollectionMembers
{
    public class NetworkUser : SnapshotEntry
    {
        [SnapshotField("Name")]
        public string Name
        {
            get => GetSnapshotStringValue("Name");
            set => SetSnapshotValue(value, "Name");
        }

        [SnapshotField("NumberOfLogons")]
        public int? NumberOfLogons
        {
            get => GetSnapshotIntValue("NumberOfLogons");
            set => SetSnapshotValue(value, "NumberOfLogons");
        }

        [SnapshotField("FullName")]
        public string FullName
        {
            get => GetSnapshotStringValue("FullName");
            set => SetSnapshotValue(value, "FullName");
        }

        [SnapshotField("UserType")]
        public string UserType
        {
            get => GetSnapshotStringValue("UserType");
            set => SetSnapshotValue(value, "UserType");
        }

        [SnapshotField("LastLogon")]
        public DateTime? LastLogon
        {
            // Passes null as the format list, as Event and Hotfix do for their times.
            get => GetSnapshotDateTimeValue(null, "LastLogon");
            set => SetSnapshotValue(value, "LastLogon");
        }

        [SnapshotField("HomeDirectory")]
        public string HomeDirectory
        {
            get => GetSnapshotStringValue("HomeDirectory");
            set => SetSnapshotValue(value, "HomeDirectory");
        }

        /// <summary>
        /// Hashes Name. Two users with the same Name share an Id, and a null Name throws
        /// NullReferenceException.
        /// </summary>
        public int Id()
        {
            return Name.GetHashCode();
        }
    }
}
