/*
 * Equality comparer where a missing attribute or value counts as null, so null matches only a null
 * reference.
 */
using Evvitor.Base.Framework.Configuration;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.AttributeComparer
{
    public class IsEqual : IAttributeComparerPlugin
    {
        #region Methods

        public bool Check(IAttribute attribute, object referenceValue)
        {
            if((attribute == null || attribute.Value == null) && referenceValue == null)
            {
                return true;
            }
            if(attribute == null || attribute.Value == null)
            {
                return false;
            }

            // Uses the value's own Equals, so boxed 5 does not match "5" or 5L.
            return attribute.Value.Equals(referenceValue);
        }

        #endregion Methods
    }
}
