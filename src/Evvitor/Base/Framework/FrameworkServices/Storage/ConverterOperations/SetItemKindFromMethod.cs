/*
 * For any item, sets its kind to the default kind that the method defines for the item's type. It
 * returns false for non-items, when there is no method, when the type is unknown to the method or
 * when the kind already matches.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class SetItemKindFromMethod : CustomEntityOperationBase
    {
        private readonly Method.IMethod _method;

        public SetItemKindFromMethod(IContext context, OperationSetting setting)
        {
            _method = context.Method;
        }

        public override bool Run(IEntity context, ConverterOptions options)
        {
            if (!(context is IItem itemI) || _method == null)
            {
                return false;
            }

            if (!_method.ItemTypes.TryGetValue(itemI.Type, out Method.IItemType itemType))
            {
                return false;
            }

            if (itemType.DefaultKind == itemI.Kind)
            {
                return false;
            }

            // Reaching this line means the kind really changes, which is the only case reported as
            // true.
            itemI.Kind = itemType.DefaultKind;

            return true;
        }
    }
}
