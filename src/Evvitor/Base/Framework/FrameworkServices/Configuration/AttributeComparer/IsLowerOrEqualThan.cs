/*
 * Matches when the attribute value, converted to decimal, is at most the reference value; null or
 * unconvertible input gives false.
 */
using System;

using Evvitor.Base.Framework.Configuration;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.AttributeComparer
{
    public class IsLowerOrEqualThan : IAttributeComparerPlugin
    {
        #region Methods

        public bool Check(IAttribute attribute, object referenceValue)
        {
            if(attribute != null && attribute.Value != null && referenceValue != null)
            {
                try
                {
                    // Format, cast and overflow errors fall through to the final false; e.g. 5
                    // against 5 is true, 6 against 5 false.
                    var compareTo = Convert.ToDecimal(referenceValue);
                    var attributeValue = Convert.ToDecimal(attribute.Value);
                    return attributeValue <= compareTo;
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
