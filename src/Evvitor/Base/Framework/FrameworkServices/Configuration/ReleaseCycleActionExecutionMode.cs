/*
 * Two modes: Recursive, which is zero and the default, and NonRecursive.
 */
using Evvitor.Base.Framework.BusinessObjects;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    public enum ReleaseCycleActionExecutionMode
    {
        Recursive,
        NonRecursive
    }
}
