/*
 * Named source of hint text with two overloads, so a hint can be computed from either a ProxyBase
 * or an IEntity under the same ContextToken.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.BusinessObjects;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    public interface IStateHintProvider
    {
        string Name { get; }

        string GetHint(ContextToken token, ProxyBase proxy);

        string GetHint(ContextToken token, IEntity entity);
    }
}
