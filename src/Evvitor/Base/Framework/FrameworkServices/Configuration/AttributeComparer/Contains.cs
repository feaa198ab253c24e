/*
 * Matches when the attribute value's text contains the reference value's text, both taken via
 * ToString.
 */
using Evvitor.Base.Framework.Configuration;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.AttributeComparer
{
    public class Contains : IAttributeComparerPlugin
    {
        #region Methods

        public bool Check(IAttribute attribute, object referenceValue)
        {
            if(attribute == null || attribute.Value == null || referenceValue == null)
            {
                return false;
            }

            // The search is ordinal and case-sensitive, e.g. 12345 contains 23, and an empty
            // reference text always matches.
            return attribute.Value.ToString().Contains(referenceValue.ToString());
        }

        #endregion Methods
    }
}
