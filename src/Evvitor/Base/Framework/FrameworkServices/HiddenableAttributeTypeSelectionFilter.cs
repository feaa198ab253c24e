/*
 * Narrows whatever the base attribute-type selection filter keeps to attribute types flagged as
 * hiddenable. The base filter runs first, then this extra test applies to both references and
 * resolved types.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class HiddenableAttributeTypeSelectionFilter : AttributeTypeSelectionFilter
    {
        public HiddenableAttributeTypeSelectionFilter(IContext context, SettingsBase settings) : base(context, settings)
        {
        }

        protected override IEnumerable<AttributeTypeRef> FilterAttributeTypeRefs(IContext context, IEnumerable<AttributeTypeRef> attributeTypeRefs)
        {
            // Where is deferred, so the method lookup below runs again each time the result is
            // enumerated.
            return base.FilterAttributeTypeRefs(context, attributeTypeRefs)
                       .Where(t =>
                                 {
                                     // A reference whose key cannot be resolved against the
                                     // context's method is dropped, just like one whose type is
                                     // not hiddenable.
                                     return MethodHelper.TryGetAttributeType(context.Method, t.Key, out var attributeType) && attributeType.IsHiddenable;
                                 });
        }

        protected override IEnumerable<IAttributeType> FilterAttributeTypes(IContext context, IEnumerable<IAttributeType> attributeTypes)
        {
            return base.FilterAttributeTypes(context, attributeTypes)
                       .Where(t =>
                                 {
                                     // Types here are already resolved, so only the flag needs
                                     // checking.
                                     return t.IsHiddenable;
                                 });
        }
    }
}
