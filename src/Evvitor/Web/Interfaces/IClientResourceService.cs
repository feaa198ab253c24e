/*
 * Service contract that lists resource keys through ResourceKeys.
 */
using System.Collections.Generic;
using Evvitor.Base.Framework.Services;
namespace Evvitor.Web.Interfaces {
    public interface IClientResourceService : IService {
        IEnumerable<string> ResourceKeys { get; }
    }
}
