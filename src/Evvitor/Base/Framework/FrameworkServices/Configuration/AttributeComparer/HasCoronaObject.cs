/*
 * Matches when an item has, two link hops away, an item whose Type is one of the comma-separated
 * names in the reference string. It walks sources of sources and targets of targets, merges them,
 * groups them by Type and checks each requested name against the groups.
 */
using System;
using System.Linq;

using Evvitor.Base.Framework.Configuration;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.AttributeComparer
{
    public class HasCoronaObject : IAttributeComparerPlugin
    {
        #region Methods

        public bool Check(IAttribute attribute, object referenceValue)
        {
            if(attribute == null || attribute.Value == null || referenceValue == null)
            {
                return false;
            }

            // Only items with a string reference are checked; any other entity or reference type
            // falls through to false.
            if(attribute.Entity is IItem item && referenceValue != null && referenceValue is string referenceString)
            {
                var types = referenceString.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim());
                var linkedItemsByType = item
                    .GetSourceItems().SelectMany(i => i.GetSourceItems())
                    .Union(item.GetTargetItems().SelectMany(i => i.GetTargetItems()))
                    .GroupBy(i => i.Type)
                    .ToDictionary(g => g.Key, g => g);

                foreach(var type in types)
                {
                    if(linkedItemsByType.ContainsKey(type))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        #endregion Methods
    }
}
