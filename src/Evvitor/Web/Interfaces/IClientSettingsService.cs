/*
 * Service contract that lists setting keys through SettingKeys.
 */
using System.Collections.Generic;
using Evvitor.Base.Framework.Services;
namespace Evvitor.Web.Interfaces {
    public interface IClientSettingsService : IService {
        IEnumerable<string> SettingKeys { get; }
    }
}
