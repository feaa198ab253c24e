/*
 * Matches when the attribute value is true, either a bool or text bool.TryParse reads as true; the
 * reference value is ignored.
 */
using Evvitor.Base.Framework.Configuration;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.AttributeComparer
{
    public class IsTrue : IAttributeComparerPlugin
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
                result = value;
            }
            else
            {
                // TryParse sets isBool to false on failure, so "1" or "yes" gives false; parsing
                // ignores case.
                bool.TryParse(attribute.Value.ToString(), out var isBool);
                result = isBool;
            }

            return result;
        }

        #endregion Methods
    }
}
