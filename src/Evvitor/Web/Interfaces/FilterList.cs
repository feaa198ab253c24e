/*
 * Collects distinct, non-blank filter tag strings in a case-insensitive set and hands them out
 * through enumeration. A caller starts with Create or Never and chains Append, AppendEnum,
 * AppendEditor or AppendViewer. Each of these adds to the same instance and returns it.
 * Enumeration follows the HashSet's order, not the order in which tags were added.
 */
using Evvitor.Base.Framework;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Evvitor.Web.Interfaces
{
    public class FilterList : IEnumerable<string>
    {
        /// <summary>
        /// The comparer ignores case under the invariant culture, so "Admin" and "admin" count as
        /// one tag.
        /// </summary>
        private HashSet<string> _tags = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

        private FilterList()
        {
        }

        public static FilterList Create()
        {
            return new FilterList();
        }

        public static FilterList Never()
        {
            return FilterList.Create().Append("{ED15AF65-0017-4F15-A686-5832D91103FB}");
        }

        public FilterList Append(params string[] filterTags)
        {
            foreach (var tag in filterTags)
            {
                // Null, empty and whitespace-only entries are skipped, as are tags already
                // present.
                if (!(string.IsNullOrWhiteSpace(tag) || _tags.Contains(tag)))
                {
                    _tags.Add(tag);
                }
            }
            return this;
        }

        public FilterList AppendEditor()
        {
            // Adds the enum member name Approver through AppendEnum.
            return AppendEnum(Base.Framework.FrameworkServices.Configuration.Rules.Role.Approver);
        }

        public FilterList AppendEnum<TEnum>(TEnum enumValue)
            where TEnum : struct, IConvertible, IComparable, IFormattable
        {
            // The generic constraint cannot limit TEnum to enums, so this runtime check rejects
            // other structs such as int that satisfy it.
            if (!typeof(TEnum).IsEnum)
            {
                throw new ArgumentException("TEnum must be an Enum type");
            }

            // The tag is the member name, for example Role.Approver adds "Approver".
            var name = Enum.GetName(typeof(TEnum), enumValue);
            if (!_tags.Contains(name))
            {
                _tags.Add(name);
            }
            return this;
        }

        public FilterList AppendViewer()
        {
            return Append(Base.WebUtilities.WebApplication.ExportSubFolderName);
        }

        public IEnumerator<string> GetEnumerator()
        {
            return _tags.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable)_tags).GetEnumerator();
        }
    }
}
