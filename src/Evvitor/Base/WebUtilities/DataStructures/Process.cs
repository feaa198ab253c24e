/*
 * Holds a process's guid, name and link, and orders processes by name and then by guid.
 */
using System;

namespace Evvitor.Base.WebUtilities.DataStructures
{
    public class Process: IComparable<Process>
    {
        private string _processName;
        public Process(string guid, string name, string href)
        {
            Guid = guid;
            _processName = name;
            Href = href;
        }

        #region Properties

        public string Guid { get; set; }
        public string Href { get; set; }
        public string Name { get => _processName; set => _processName = value; }

        #endregion

        #region Implementation of IComparable<in Process>

        public int CompareTo(Process other)
        {
            // string.Compare here uses the current culture and is case-sensitive; ("Alpha","2")
            // sorts before ("Beta","1"), and only equal names fall back to the Guid.
            var result = string.Compare(Name, other.Name);
            if (result != 0) return result;
            return string.Compare(Guid, other.Guid);
        }

        #endregion
    }
}
