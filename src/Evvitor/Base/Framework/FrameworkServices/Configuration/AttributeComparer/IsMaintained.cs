/*
 * Matches when the attribute holds a real value, with the test picked by the value's type; the
 * reference value is ignored and a null attribute gives false.
 */
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.AttributeComparer
{
    public class IsMaintained : IAttributeComparerPlugin
    {
        #region Methods

        public bool Check(IAttribute attribute, object referenceValue)
        {
            if(attribute != null)
            {
                if(attribute.Value is string value)
                {
                    // Empty text counts as not maintained, but whitespace such as " " counts as
                    // maintained.
                    return string.IsNullOrEmpty(value) == false;
                }
                else if(attribute.Value is LinksValue link)
                {
                    return link.Links.IsNotEmpty();
                }
                else
                {
                    return attribute.Value != null;
                }
            }
            return false;
        }

        #endregion Methods
    }
}
