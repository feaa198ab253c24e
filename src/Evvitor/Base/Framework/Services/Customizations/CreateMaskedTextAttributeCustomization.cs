/*
 * Customization that creates an attribute of data type MaskedText, leaving all other work to
 * CreateAttributeCustomizationBase.
 */
#region using

using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

#endregion

namespace Evvitor.Base.Framework.Services.Customizations
{
  public class CreateMaskedTextAttributeCustomization : CreateAttributeCustomizationBase
  {
    internal const string TYPE = "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_MASKEDTEXT";

    public CreateMaskedTextAttributeCustomization()
      : base(TYPE)
    {
    }

    protected override AttributeDataType GetAttributeDataType(IContext context, IEntity entity) => AttributeDataType.MaskedText;
  }
}
