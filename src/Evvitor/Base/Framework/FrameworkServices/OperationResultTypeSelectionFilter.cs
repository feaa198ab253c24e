/*
 * Offers the OperationResultType values as attribute choices through the generic enum filter.
 */
namespace Evvitor.Base.Framework.FrameworkServices
{
    using Evvitor.Base.Framework.FrameworkServices.Configuration;

    public class OperationResultTypeSelectionFilter : EnumSelectionFilter<OperationResultType>
    {
    }
}
