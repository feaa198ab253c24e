/*
 * Matches when the attribute value, converted to decimal, is strictly greater than the reference
 * value; null or unconvertible input gives false.
 */
using System;

using Evvitor.Base.Framework.Configuration;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.AttributeComparer
{
    public class IsGreaterThan : IAttributeComparerPlugin
    {
        #region Methods

        public bool Check(IAttribute attribute, object referenceValue)
        {
            if(attribute != null && attribute.Value != null && referenceValue != null)
            {
                try
                {
                    // Conversion errors fall through the empty catches to the final false; e.g. 5
                    // against 5 is false here but true for IsGreaterOrEqualThan.
                    var compareTo = Convert.ToDecimal(referenceValue);
                    var attributeValue = Convert.ToDecimal(attribute.Value);
                    return attributeValue > compareTo;
                }
                catch(FormatException)
                { }
                catch(InvalidCastException)
                { }
                catch(OverflowException)
                { }
            }
            return false;
        }

        #endregion Methods
    }
}
