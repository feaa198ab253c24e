/*
 * A key and value attached to a report log message; the keys Type, Group and Message are refused
 * at construction.
 */
using System.Collections.Generic;

namespace Evvitor.Base.Framework
{
	public class ReportLogMessageProperty
    {
        /// <summary>
        /// Matching is case-sensitive, so "type" is accepted; the set is built again for each
        /// instance.
        /// </summary>
        private readonly HashSet<string> _reservedKeys = new HashSet<string>
        {
            "Type", "Group", "Message"
        };

        public ReportLogMessageProperty(string key, string value)
        {
            if (_reservedKeys.Contains(key))
            {
                throw new System.InvalidOperationException("The key is a reserved key: " + key);
            }

            Key = key;
            Value = value;
        }

        public virtual string Key { get; private set; }

        public virtual string Value { get; private set; }
    }
}
