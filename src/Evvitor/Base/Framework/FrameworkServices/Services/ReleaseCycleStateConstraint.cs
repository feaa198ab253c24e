/*
 * None, which is zero and the default, or UniqueAmongSiblingDiagrams, as a constraint on release
 * cycle states.
 */
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;

namespace Evvitor.Base.Framework.FrameworkServices.Services
{
    public enum ReleaseCycleStateConstraint
    {
        None,
        UniqueAmongSiblingDiagrams
    }
}
