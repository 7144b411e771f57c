/*
 * Maps one browser history record onto a snapshot data model: every property reads and writes a
 * single named key through the SnapshotEntry helpers. The same key string appears in each
 * property's SnapshotField attribute and in both of its accessors. Entries are built either empty
 * or over an existing dictionary and key path, which are handed unchanged to the base constructor.
 */
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.InventoryModule.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Tallavel.InventoryModule.Storage.Models.CollectionMembers
{
    [ExcludeFromCodeCoverage]
    public class BrowserHistoryEntry : SnapshotEntry
    {
        public BrowserHistoryEntry() : base()
        {
        }

        /// <summary>
        /// The dictionary and path go straight to the base class, and this constructor adds no
        /// checks of its own.
        /// </summary>
        public BrowserHistoryEntry(IDictionary<string, object> dataModel, params string[] path) : base(dataModel, path)
        {
        }

        /// <summary>
        /// Each key is written three times per property: in the attribute, the getter and the
        /// setter. Changing one without the others lets the declared field and the stored key
        /// disagree.
        /// </summary>
        [SnapshotField("ID")]
        public Guid? Id
        {
            get { return GetSnapshotGuidValue("ID"); }
            set { SetSnapshotValue(value, "ID"); }
        }

        [SnapshotField("Source")]
        public string Source
        {
            get { return GetSnapshotStringValue("Source"); }
            set { SetSnapshotValue(value, "Source"); }
        }

        [SnapshotField("Timestamp")]
        public DateTime? Timestamp
        {
            get { return GetSnapshotDateTimeValue(null, "Timestamp"); }
            set { SetSnapshotValue(value, "Timestamp"); }
        }

        [SnapshotField("Url")]
        public string Url
        {
            get { return GetSnapshotStringValue("Url"); }
            set { SetSnapshotValue(value, "Url"); }
        }

        [SnapshotField("Title")]
        public string Title
        {
            get { return GetSnapshotStringValue("Title"); }
            set { SetSnapshotValue(value, "Title"); }
        }

        [SnapshotField("UserName")]
        public string UserName
        {
            get { return GetSnapshotStringValue("UserName"); }
            set { SetSnapshotValue(value, "UserName"); }
        }

        /// <summary>
        /// The stored key is "IPs" while the property is Ips, so a rename of either one must keep
        /// the key string as it is.
        /// </summary>
        [SnapshotField("IPs")]
        public IEnumerable<string> Ips
        {
            get { return GetSnapshotListValue<string>("IPs"); }
            set { SetSnapshotValue(value, "IPs"); }
        }

        /// <summary>
        /// FilterMatch and FilterMatchRegex are typed as object and use the untyped getter, so
        /// callers must cast whatever value is stored.
        /// </summary>
        [SnapshotField("FilterMatch")]
        public object FilterMatch
        {
            get { return GetSnapshotValue("FilterMatch"); }
            set { SetSnapshotValue(value, "FilterMatch"); }
        }

        [SnapshotField("FilterMatchRegex")]
        public object FilterMatchRegex
        {
            get { return GetSnapshotValue("FilterMatchRegex"); }
            set { SetSnapshotValue(value, "FilterMatchRegex"); }
        }
    }
}
