/*
 * Represents one installed software product as a SnapshotEntry, with text fields for name, vendor,
 * version and two URLs, plus an install date read with an explicit pattern. Id hashes Name to an
 * integer. One constructor forwards a data model and path to the base, and the other takes
 * nothing.
 */
using System;
using System.Collections.Generic;
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.InventoryModule.Utilities;

namespace Tallavel.InventoryModule.Storage.Models.CollectionMembers
{
    public class Product : SnapshotEntry
    {
        #region ComparableEntry IMPLEMENTATION

        public Product(IDictionary<string, object> dataModel, string[] path) : base(dataModel, path)
        {
        }

        #endregion

        public Product()
        {
        }

        #region ProductLogging PROPERTIES

        [SnapshotField("InstallDate")]
        public DateTime? InstallDate
        {
            // Supplies the yyyyMMdd pattern list, so a stored value is expected as eight digits
            // with no separators, year first, then month, then day. The other date properties pass
            // null here instead.
            get => GetSnapshotDateTimeValue(_installDateFormats, "InstallDate");
            set => SetSnapshotValue(value, "InstallDate");
        }

        [SnapshotField("Name")]
        public string Name
        {
            get => GetSnapshotStringValue("Name");
            set => SetSnapshotValue(value, "Name");
        }

        [SnapshotField("UrlInfoAbout")]
        public string UrlInfoAbout
        {
            get => GetSnapshotStringValue("UrlInfoAbout");
            set => SetSnapshotValue(value, "UrlInfoAbout");
        }

        [SnapshotField("UrlUpdateInfo")]
        public string UrlUpdateInfo
        {
            get => GetSnapshotStringValue("UrlUpdateInfo");
            set => SetSnapshotValue(value, "UrlUpdateInfo");
        }

        [SnapshotField("Vendor")]
        public string Vendor
        {
            get => GetSnapshotStringValue("Vendor");
            set => SetSnapshotValue(value, "Vendor");
        }

        [SnapshotField("Version")]
        public string Version
        {
            get => GetSnapshotStringValue("Version");
            set => SetSnapshotValue(value, "Version");
        }

        #endregion

        #region OTHER FUNCTIONALITY

        /// <summary>
        /// Hashes Name. Equal names give equal Ids, and a null Name throws NullReferenceException.
        /// </summary>
        public int Id()
        {
            return Name.GetHashCode();
        }

        #endregion

        #region CONSTANTS

        /// <summary>
        /// A single pattern, shared by all instances through a static array.
        /// </summary>
        private static readonly string[] _installDateFormats = { "yyyyMMdd" };

        #endregion
    }
}
