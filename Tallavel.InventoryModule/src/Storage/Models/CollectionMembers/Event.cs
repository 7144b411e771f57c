/*
 * Wraps one event-log record as a SnapshotEntry, exposing each field as a typed, nullable property
 * that reads and writes through the base class's snapshot helpers under a fixed string key. Every
 * property tagged with SnapshotField uses that same name as its key. EntryTypeTitle turns the
 * stored numeric entry type into a text label through a private static table, so callers can get
 * both the raw code and its name.
 */
using System;
using System.Collections.Generic;
using Tallavel.InventoryModule.Storage.Snapshots;
using Tallavel.InventoryModule.Utilities;

namespace Tallavel.InventoryModule.Storage.Models.CollectionMembers
{
    public class Event : SnapshotEntry
    {
        #region ComparableEntry IMPLEMENTATION

        /// <summary>
        /// Hands the data model and path straight to the base constructor; no event-specific setup
        /// happens here.
        /// </summary>
        public Event(IDictionary<string, object> dataModel, string[] path) : base(dataModel, path)
        {
        }

        #endregion

        public Event()
        {
        }

        #region EventLog PROPERTIES

        [SnapshotField("EventID")]
        public int? EventId
        {
            get => GetSnapshotIntValue("EventID");
            set => SetSnapshotValue(value, "EventID");
        }

        public int? EntryType // Index of _entryTypeCodes
        {
            get => GetSnapshotIntValue("EntryType");
            set => SetSnapshotValue(value, "EntryType");
        }

        [SnapshotField("Index")]
        public int? Index
        {
            get => GetSnapshotIntValue("Index");
            set => SetSnapshotValue(value, "Index");
        }

        [SnapshotField("Log")]
        public string Log
        {
            get => GetSnapshotStringValue("Log");
            set => SetSnapshotValue(value, "Log");
        }

        [SnapshotField("Message")]
        public string Message
        {
            get => GetSnapshotStringValue("Message");
            set => SetSnapshotValue(value, "Message");
        }

        [SnapshotField("Source")]
        public string Source
        {
            get => GetSnapshotStringValue("Source");
            set => SetSnapshotValue(value, "Source");
        }

        [SnapshotField("TimeGenerated")]
        public DateTime? TimeGenerated
        {
            get => GetSnapshotDateTimeValue(null, "TimeGenerated");
            set => SetSnapshotValue(value, "TimeGenerated");
        }

        [SnapshotField("UserName")]
        public string UserName
        {
            get => GetSnapshotStringValue("UserName");
            set => SetSnapshotValue(value, "UserName");
        }

        #endregion

        #region VALUE INTERPRETIONS

        /// <summary>
        /// Looks the label up by exact key. A missing EntryType becomes 0, which has no entry, so
        /// TryGetValue leaves title null and null is returned. For example 2 gives "Warning", while
        /// 3 is not a key and also gives null.
        /// </summary>
        [SnapshotField("EntryTypeVal")]
        public string EntryTypeTitle()
        {
            int val = EntryType ?? 0;
            _entryTypeCodes.TryGetValue(val, out var title);
            return title;
        }

        #endregion

        #region CONSTANTS

        /// <summary>
        /// Keys are single powers of two, so a combined value such as 5 matches nothing.
        /// </summary>
        private static readonly Dictionary<int, string> _entryTypeCodes = new Dictionary<int, string>
        {
            { 1, "Error" },
            { 2, "Warning" },
            { 4, "Information" },
            { 8, "SuccessAudit" },
            { 16, "FailureAudit" }
        };

        #endregion
    }
}
