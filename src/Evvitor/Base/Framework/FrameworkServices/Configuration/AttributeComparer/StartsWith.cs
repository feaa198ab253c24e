/*
 * Matches when the attribute value's text begins with the reference value's text; any null gives
 * false.
 */
using Evvitor.Base.Framework.Configuration;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.AttributeComparer
{
    public class StartsWith : IAttributeComparerPlugin
    {
        #region Methods

        public bool Check(IAttribute attribute, object referenceValue)
        {
            if(attribute == null || attribute.Value == null || referenceValue == null)
            {
                return false;
            }

            // string.StartsWith(string) compares culture-sensitively, and an empty reference
            // matches every value.
            return attribute.Value.ToString().StartsWith(referenceValue.ToString());
        }

        #endregion Methods
    }
}
