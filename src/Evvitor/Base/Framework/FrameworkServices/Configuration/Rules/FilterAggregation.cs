/*
 * And, which is zero and the default, or Or, for combining filters.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
    public enum FilterAggregation
    {
        And,
        Or
    }
}
