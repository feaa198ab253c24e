/*
 * Opposite of Contains for non-null input, but any null attribute, value or reference matches here
 * instead of failing.
 */
using Evvitor.Base.Framework.Configuration;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.AttributeComparer
{
    public class NotContains : IAttributeComparerPlugin
    {
        #region Methods

        public bool Check(IAttribute attribute, object referenceValue)
        {
            if(attribute == null || attribute.Value == null || referenceValue == null)
            {
                return true;
            }

            // An empty reference text is in every value, so it gives false.
            return !attribute.Value.ToString().Contains(referenceValue.ToString());
        }

        #endregion Methods
    }
}
