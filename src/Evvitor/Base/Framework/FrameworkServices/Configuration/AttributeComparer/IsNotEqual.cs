/*
 * Inverse of IsEqual in every case: null matches null, so both missing gives false and only the
 * attribute side missing gives true.
 */
using Evvitor.Base.Framework.Configuration;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.AttributeComparer
{
    public class IsNotEqual : IAttributeComparerPlugin
    {
        #region Methods

        public bool Check(IAttribute attribute, object referenceValue)
        {
            if((attribute == null || attribute.Value == null) && referenceValue == null)
            {
                return false;
            }
            if(attribute == null || attribute.Value == null)
            {
                return true;
            }

            // Equals is type-sensitive, so 5 against "5" counts as not equal.
            return attribute.Value.Equals(referenceValue) == false;
        }

        #endregion Methods
    }
}
