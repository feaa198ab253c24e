/*
 * Binds the single-line text attribute customization type to the shared attribute base class and
 * reports SingleLineText as its data type.
 */
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Services.Customizations
{
    public class CreateSingleLineTextAttributeCustomization : CreateAttributeCustomizationBase
    {
        internal const string TYPE = "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_SINGLELINETEXT";

        public CreateSingleLineTextAttributeCustomization()
            : base(TYPE)
        {
        }

        protected override AttributeDataType GetAttributeDataType(IContext context, IEntity entity) => AttributeDataType.SingleLineText;
    }
}
