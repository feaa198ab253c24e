/*
 * Marks the attributes of listed element types as Informative; all logic is in
 * ChangeKindTypeAttributeCustomizationBase.
 */
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Services.Customizations
{
    public class InformativeAttributeCustomization : ChangeKindTypeAttributeCustomizationBase
    {
        public override KindType KindType => KindType.Informative;
        public override string ConfigurationEntityType { get; } = "OTX_CUSTOMIZATION_INFORMATIVE_ATTRIBUTE";
    }
}
