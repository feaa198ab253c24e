/*
 * Undefined is zero. FromLocalToForeign and FromForeignToLocal reuse the values 1 and 2 of the
 * parent and child names, so comparisons treat each pair as equal.
 */
using Evvitor.Base.Framework.BusinessObjects;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
    public enum CxnDirection
    {
        Undefined,
        FromParentToChild,
        FromChildToParent,

        FromLocalToForeign = FromParentToChild,
        FromForeignToLocal = FromChildToParent,
    }
}
