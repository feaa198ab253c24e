using System;
using System.Collections.Generic;

namespace Evvitor.Base.OfficeUtilities.Configuration
{
    /// <summary>
    /// Object that represents a configuration entry.
    /// </summary>
    public sealed class Entry
    {
        /// <summary>
        /// The config values.
        /// </summary>
        private Dictionary<String, String> _values;
        /// <summary>
        /// Creates a new configuration entry.
        /// </summary>
        /// <param name="name"></param>
        public Entry(String name)
            : base()
        {
            this.Name = name;
            this._values = new Dictionary<String, String>();
        }
        /// <summary>
        /// The name of the configuration entry.
        /// </summary>
        public String Name
        {
            get;
            private set;
        }
        /// <summary>
        /// The value count.
        /// </summary>
        public int ValueCount
        {
            get { return _values.Count; }
        }
        /// <summary>
        /// The names of all values.
        /// </summary>
        public IList<String> ValueNames
        {
            get { return new List<String>(_values.Keys).ToArray(); }
        }
        /// <summary>
        /// Returns the value for the given name. If the value doesn't exists an empty string is returned.
        /// </summary>
        /// <param name="name">The name of the value.</param>
        /// <returns>The value.</returns>
        public String this[String name]
        {
            get { 
                String val =String.Empty;
                // A missing name gives an empty string rather than null. A null name throws.
                if (!this._values.TryGetValue(name, out val))
                {
                    return String.Empty;
                }
                return val;
            }
            private set
            {
                this._values[name] = value;
            }
        }

        /// <summary>
        /// Returns a value. If the value doesn't exists an empty string is returned.
        /// </summary>
        /// <param name="name">The name of the config value.</param>
        /// <returns>The config value or an empty string if no value exists.</returns>
        public String GetValue(String name)
        {
            return this[name];
        }

        /// <summary>
        /// Sets a value.
        /// </summary>
        /// <param name="name">The name of the config value.</param>
        /// <param name="value">The config value.</param>
        internal void SetValue(String name, String value)
        {
            // Setting a name that already exists replaces its value.
            this[name] = value;
        }
    }
}
