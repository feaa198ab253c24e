/*
 * Binds the selection-value attribute customization type to its base class and reports
 * SelectionValue as the data type for every entity it handles.
 */
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Services.Customizations
{
    public class CreateSelectionValueAttributeCustomization : CreateSelectionValueAttributeCustomizationBase
    {
        internal const string TYPE = "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_SELECTIONVALUE";

        public CreateSelectionValueAttributeCustomization()
            : base(TYPE)
        {
        }

        /// <summary>
        /// The data type is fixed and does not depend on the context or the entity.
        /// </summary>
        protected override AttributeDataType GetAttributeDataType(IContext context, IEntity entity) => AttributeDataType.SelectionValue;
    }
}
