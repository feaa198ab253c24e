/*
 * Serves license entries that callers add through the inherited List methods. GetLicenses returns
 * the list itself, not a copy, so later additions are visible through it.
 */
using System.Collections.Generic;

namespace Evvitor.Web.Interfaces
{
    public class ReadmeService : List<LicenseInformationBase>, IReadmeService
    {
        public int Sequence
        {
            get { return 100; }
        }

        public string ServiceName
        {
            get { return "Readme file content service."; }
        }

        public IEnumerable<LicenseInformationBase> GetLicenses()
        {
            return this;
        }
    }
}
