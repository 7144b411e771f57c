/*
 * Holds the menu entries one module contributes to the tray: TrayConfigurationEntry pairs a label,
 * click handler, enabled flag and optional tag with a free-form settings bag, and
 * TrayConfiguration keeps an ordered list of them. The label-based AddEntry updates an entry found
 * by label, or failing that by tag, and appends only when neither matches; the overload taking a
 * ready entry appends directly. Lookups by label and tag ignore case and return the first match.
 */
using System;
using System.Collections.Generic;

namespace Tallavel.Modules
{
    /// <summary>
    /// Class that defines a tray entry
    /// </summary>
    public class TrayConfigurationEntry
    {
        #region Properties
        public EventHandler Action { get; set; }

        public string Label { get; set; }

        public bool Enabled { get; set; }

        public string Tag { get; set; }

        /// <summary>
        /// An int value to uniquely identify the tag (uses hash code)
        /// </summary>
        public int TagInt
        {
            get
            {
                if (HasTag)
                {
                    // Different tags can hash to the same number, and string hash codes are not
                    // guaranteed stable across processes, so the value suits only in-process use;
                    // a null or empty tag gives 0.
                    return Tag.GetHashCode();
                }
                else
                {
                    return 0;
                }
            }
        }

        public bool HasTag => !string.IsNullOrEmpty(Tag);

        #endregion

        #region Private Members

        IDictionary<string, object> _settings;

        #endregion

        #region Constructors

        public TrayConfigurationEntry(string label = null, EventHandler action = null, bool enabled = true, string tag = null)
        {
            Label = label;
            Action = action;
            Enabled = enabled;
            Tag = tag;
            _settings = new Dictionary<string, object>();
        }

        #endregion

        #region Methods

        public object this[string key]
        {
            get
            {
                // A missing key returns null, the same as a key stored with a null value; the
                // setter adds or overwrites.
                if (!_settings.ContainsKey(key))
                {
                    return null;
                }
                else
                {
                    return _settings[key];
                }
            }
            set
            {
                _settings[key] = value;
            }
        }

        #endregion

    }

    /// <summary>
    /// Class that defines configuration entries for Agent Tray menu
    /// </summary>
    public class TrayConfiguration
    {
        #region Constants

        public const string TAG_DEBUG = "debug";
        public const string TAG_QUIT = "quit";
        public const string TAG_VERSION = "version";

        public const string LABEL_ENABLE_DEBUG = "Enable Debugging";
        public const string LABEL_DISABLE_DEBUG = "Disable Debugging";

        #endregion

        #region Properties
        /// <summary>
        /// This specifies if the tray thread should act upon the entries
        /// </summary>
        public bool Active { get; set; }

        public IList<TrayConfigurationEntry> Entries { get; private set; }


        public bool HasEntries
        {
            get
            {
                return Entries != null && Entries.Count > 0;
            }
        }

        #endregion

        #region Constructors

        public TrayConfiguration()
        {
            Entries = new List<TrayConfigurationEntry>();
        }

        #endregion

        #region Methods

        public void Activate()
        {
            Active = true;
        }

        public TrayConfigurationEntry GetEntry(string label)
        {
            if (string.IsNullOrEmpty(label))
            {
                return null;
            }

            if (!HasEntries)
            {
                return null;
            }

            foreach (TrayConfigurationEntry e in Entries)
            {
                // With ignoreCase true, "Quit" and "quit" match; the first matching entry wins,
                // and an entry with a null Label never matches a non-empty label.
                if (string.Compare(e.Label, label, true) == 0)
                {
                    return e;
                }
            }

            return null;
        }

        public bool ContainsEntryByTag(string tag)
        {
            return GetEntryByTag(tag) != null;
        }

        //added for tag deconfliction. agent tags are added for bundles that 
        //aren't present in the module itself, which causes tag mismatches (issue 104048)
        public TrayConfigurationEntry GetEntryByTag(string tag)
        {
            if (string.IsNullOrEmpty(tag))
            {
                return null;
            }

            if (!HasEntries)
            {
                return null;
            }

            foreach (TrayConfigurationEntry e in Entries)
            {
                // Same case-insensitive first-match rule as GetEntry, applied to Tag.
                if (string.Compare(e.Tag, tag, true) == 0)
                {
                    return e;
                }
            }

            return null;
        }

        public void AddEntry(string label, EventHandler action, bool enabled = true, string tag = null)
        {
            // The label is tried first, and the tag only when the label misses and a tag was
            // given. Example: for an entry labelled Quit with tag quit, AddEntry("Exit", h, true,
            // "quit") finds it by tag and replaces its action and enabled flag but keeps the label
            // Quit.
            TrayConfigurationEntry entry = GetEntry(label);
            if (entry == null && !string.IsNullOrEmpty(tag)) {
                entry = GetEntryByTag(tag);
            }
            if (entry != null)
            {
                entry.Action = action;
                entry.Enabled = enabled;

                // A null or empty tag never clears an existing tag.
                if (!string.IsNullOrEmpty(tag))
                {
                    entry.Tag = tag;
                }
            }
            else
            {
                AddEntry(new TrayConfigurationEntry(label, action, enabled, tag));
            }
        }

        public void AddEntry(TrayConfigurationEntry entry)
        {
            // Appends as given, with no check for an existing label or tag.
            Entries.Add(entry);
        }

        #endregion
    }
}
