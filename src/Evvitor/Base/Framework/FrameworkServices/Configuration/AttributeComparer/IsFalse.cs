/*
 * Matches when the attribute value is false, as a bool or as text bool.TryParse reads; the
 * reference value is ignored.
 */
using Evvitor.Base.Framework.Configuration;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.AttributeComparer
{
    public class IsFalse : IAttributeComparerPlugin
    {
        #region Methods

        public bool Check(IAttribute attribute, object referenceValue)
        {
            if(attribute == null || attribute.Value == null)
            {
                return false;
            }

            var result = false;
            if(attribute.Value is bool value)
            {
                result = !value;
            }
            else
            {
                // Unparsable text such as "0" leaves result false, so it matches neither this nor
                // IsTrue.
                if(bool.TryParse(attribute.Value.ToString(), out var isBool))
                {
                    result = !isBool;
                }
            }

            return result;
        }

        #endregion Methods
    }
}
