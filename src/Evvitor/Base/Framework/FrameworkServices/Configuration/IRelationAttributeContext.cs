/*
 * Exposes one read-only string, RelationAttribute, to code given this context.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    public interface IRelationAttributeContext
    {
        string RelationAttribute { get; }
    }
}
