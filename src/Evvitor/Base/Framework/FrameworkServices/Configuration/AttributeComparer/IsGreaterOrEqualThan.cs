/*
 * Compares attribute value and reference value as decimals and matches when the attribute is at
 * least the reference; nulls and unconvertible values give false.
 */
using System;

using Evvitor.Base.Framework.Configuration;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.AttributeComparer
{
    public class IsGreaterOrEqualThan : IAttributeComparerPlugin
    {
        #region Methods

        public bool Check(IAttribute attribute, object referenceValue)
        {
            if(attribute == null || attribute.Value == null || referenceValue == null)
            {
                return false;
            }

            decimal compareTo, attributeValue;
            try
            {
                // Strings parse in the current culture, so "10" against 5 is true; "abc" throws
                // FormatException, non-convertible objects throw InvalidCastException and huge
                // doubles throw OverflowException, each caught as false.
                compareTo = Convert.ToDecimal(referenceValue);
                attributeValue = Convert.ToDecimal(attribute.Value);
                return attributeValue >= compareTo;
            }
            catch(FormatException)
            {
                return false;
            }
            catch(InvalidCastException)
            {
                return false;
            }
            catch(OverflowException)
            {
                return false;
            }
        }

        #endregion Methods
    }
}
