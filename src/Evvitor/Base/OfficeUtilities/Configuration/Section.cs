using System;
using System.Collections.Generic;
using Evvitor.Base.OfficeUtilities.XlFacade;

namespace Evvitor.Base.OfficeUtilities.Configuration
{
    /// <summary>
    /// Object that represents a configuration section, containing entries for the section.
    /// </summary>
    public sealed class Section
    {
        /// <summary>
        /// The entries for the section.
        /// </summary>
        private Dictionary<String, Entry> _entries;
        /// <summary>
        /// All the entry names as ordered entrys (As declared in the config sheet).
        /// </summary>
        private List<String> _orderedEntryNames;
        /// <summary>
        /// Creates a new Config section.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="isInactive"></param>
        public Section(String name, Boolean isInactive)
            : base()
        {
            // The isInactive argument is not stored, so a section keeps no record of its activity
            // state.
            this.Name = name;
            this._entries = new Dictionary<String, Entry>();
            this._orderedEntryNames = new List<String>();
        }
        /// <summary>
        /// The count of entries.
        /// </summary>
        public int EntryCount
        {
            get { return _entries.Count; }
        }
        /// <summary>
        /// The names of the entries.
        /// </summary>
        public IList<String> EntryNames
        {
            // Returns a copy as an array, so callers cannot change the stored order, and adding to
            // the array throws.
            get { return this._orderedEntryNames.ToArray(); }
        }
        /// <summary>
        /// The name of the section.
        /// </summary>
        public String Name
        {
            get;
            private set;
        }
        /// <summary>
        /// The entrie objcet with the specified name or null if it doesn't exists.
        /// </summary>
        /// <param name="name">The name of the entry.</param>
        /// <returns>The entry object with the specified name or null if it doesn't exists.</returns>
        public Entry this[String name]
        { 
            get
            {
                Entry entry = null;
                // A missing name gives null. A null name throws, because dictionary lookups reject
                // null keys.
                this._entries.TryGetValue(name, out entry);
                return entry;
            }
            private set
            {
                this._entries[name] = value;
            }
        }
        /// <summary>
        /// Retrieve the specified entry object.
        /// </summary>
        /// <param name="name">The name of the entry.</param>
        /// <returns>The entry object with the specified name or null if it doesn't exists.</returns>
        public Entry GetEntry(String name)
        {
            return this[name];
        }
        /// <summary>
        /// Loads the specified entry object or creates a new entry if it doesn't exists.
        /// </summary>
        /// <param name="name">The name of the entry.</param>
        /// <returns>The entry object with the specified name.</returns>
        internal Entry AddEntry(String name)
        {
            // Adding the same name twice returns the existing entry and keeps its first position
            // in the order list.
            Entry entry = null;
            this._entries.TryGetValue(name, out entry);
            if (entry == null)
            {
                entry = this[name] = new Entry(name);
                this._orderedEntryNames.Add(name);
            }
            return entry;
        }
    }
}
