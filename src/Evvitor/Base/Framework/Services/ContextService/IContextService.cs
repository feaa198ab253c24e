using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.Services.ContextService
{
    /// <summary>
    /// Supplies the context the current request or thread works in, the role it works with, and
    /// the system administration context.
    /// </summary>
    public interface IContextService : IService
    {
        IContext Current { get; }

        Role CurrentRole { get; }

        ISysAdminContext SysAdminContext { get; }
    }
}
