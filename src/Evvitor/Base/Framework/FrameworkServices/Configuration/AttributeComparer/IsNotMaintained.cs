/*
 * Opposite of IsMaintained for each value type: matches when the attribute has no real value, and
 * a null attribute counts as not maintained; the reference value is ignored.
 */
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.AttributeComparer
{
    public class IsNotMaintained : IAttributeComparerPlugin
    {
        #region Methods

        public bool Check(IAttribute attribute, object referenceValue)
        {
            if(attribute != null)
            {
                if(attribute.Value is string value)
                {
                    // Whitespace-only text such as " " is maintained, so it does not match here.
                    return string.IsNullOrEmpty(value);
                }
                else if(attribute.Value is LinksValue link)
                {
                    return link.Links.IsEmpty();
                }
                else
                {
                    return attribute.Value == null;
                }
            }
            return true;
        }

        #endregion Methods
    }
}
