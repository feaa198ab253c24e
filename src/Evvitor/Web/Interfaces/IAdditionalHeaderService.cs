/*
 * Service contract that exposes an HTML fragment through its Html property.
 */
using Evvitor.Base.Framework.Services;
namespace Evvitor.Web.Interfaces {
    public interface IAdditionalHeaderService : IService {
        string Html { get; }
    }
}
