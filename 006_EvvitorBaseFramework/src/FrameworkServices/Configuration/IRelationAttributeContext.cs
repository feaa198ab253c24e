using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.Model;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    /// <summary>
    /// Exposes the relation attribute name that a configuration element works against.
    /// </summary>
    public interface IRelationAttributeContext
    {
        string RelationAttribute { get; }
    }
}
