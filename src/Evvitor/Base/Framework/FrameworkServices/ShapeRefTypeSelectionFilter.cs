using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <summary>
    /// An <see cref="IAttributeSelectionFilter"/> to set the <see cref="EvvitorAttributeAttribute.Multiple"/> where the selectable items come from a fix set of list.
    /// </summary>
    /// <seealso cref="IAttributeSelectionFilter" />
	public class ShapeRefTypeSelectionFilter : EnumSelectionFilter<ShapeRefType> { }
}
