/*
 * For three permalink kinds (independent of version, of a version, of a selection in a version),
 * tells whether each is possible and gives its URL; only this assembly sets them.
 */
namespace Evvitor.Web.Models
{
    public class PermaLinkInfoModel
    {
        public bool CanBeIndependentOfVersion { get; internal set; }

        public bool CanBeOfSelectionInVersion { get; internal set; }

        public bool CanBeOfVersion { get; internal set; }

        public string UrlIndependentOfVersion { get; internal set; }

        public string UrlOfSelectionInVersion { get; internal set; }

        public string UrlOfVersion { get; internal set; }
    }
}
