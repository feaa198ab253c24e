/*
 * Matches when the reference value is among the current context's activated features; the
 * attribute value is only checked for null and otherwise unused.
 */
using System.Linq;

using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.AttributeComparer
{
    public class IsFeatureActivated : IAttributeComparerPlugin
    {
        #region Methods

        public bool Check(IAttribute attribute, object referenceValue)
        {
            if(attribute == null || attribute.Value == null || referenceValue == null)
            {
                return false;
            }

            var context = ServiceLocator.Current.GetService<IContextService>()?.Current;
            // A missing context service or current context yields false instead of throwing.
            return context?.ActivatedFeatures.Contains(referenceValue) ?? false;
        }

        #endregion Methods
    }
}
