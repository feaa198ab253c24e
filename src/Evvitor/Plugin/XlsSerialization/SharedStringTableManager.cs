/*
 * Maps strings to positions in a spreadsheet shared string table and back: IndexOf appends each
 * new string once and caches its position, TextOf reads an item by position, and Save writes the
 * table.
 */
using DocumentFormat.OpenXml.Spreadsheet;
using System.Collections.Generic;
using Text = DocumentFormat.OpenXml.Spreadsheet.Text;

namespace Evvitor.Plugin.XlsSerialization
{
    public class SharedStringTableManager
    {
        private readonly SharedStringTable _sharedStringTable;
        private readonly SortedDictionary<string, uint> _lookup = new SortedDictionary<string, uint>();

        public SharedStringTableManager(SharedStringTable sharedStringTable)
        {
            _sharedStringTable = sharedStringTable;
        }

        public void Save()
        {
            _sharedStringTable.Save();
        }

        public string TextOf(string index)
        {
            return TextOf(uint.Parse(index));
        }

        internal uint IndexOf(string text)
        {
            if (!_lookup.TryGetValue(text, out var value))
            {
                _sharedStringTable.AppendChild(new SharedStringItem()).Text = new Text(text);
                // The new item is the last child, so its position is the count minus one; for
                // example, three children after the append give index 2.
                value = (uint)(_sharedStringTable.ChildElements.Count - 1);
                _lookup.Add(text, value);
            }

            return value;
        }

        internal string TextOf(uint index)
        {
            // An index at or past the child count yields null instead of throwing.
            if (_sharedStringTable.ChildElements.Count <= index)
            {
                return null;
            }

            return (_sharedStringTable.ChildElements[(int)index] is SharedStringItem sharedStringItem) ? sharedStringItem.Text?.Text : null;
        }
    }
}
