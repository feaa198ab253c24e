/*
 * Service contract that returns license information entries.
 */
using System.Collections.Generic;
using Evvitor.Base.Framework.Services;
namespace Evvitor.Web.Interfaces {
    public interface IReadmeService : IService {
        IEnumerable<LicenseInformationBase> GetLicenses();
    }
}
