/*
 * Marks the attributes of listed element types as Mandatory; the base class does all the work.
 */
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Services.Customizations
{
    public class MandatoryAttributeCustomization : ChangeKindTypeAttributeCustomizationBase
    {
        public override KindType KindType => KindType.Mandatory;
        public override string ConfigurationEntityType { get; } = "OTX_CUSTOMIZATION_MANDATORY_ATTRIBUTE";
    }
}
