/*
 * Carries display text and links for one feature flag plus the ids of the products that use it. Id
 * and UsedByProductIds are fixed by the constructor, while the other properties can be set freely
 * afterwards.
 */
using Evvitor.Base.Framework.Services.OperationsService;
using Evvitor.Base.Framework.Services.OperationsService.Models;

namespace Evvitor.Web.Models
{
    public class OpsServiceFeatureFlagV1InfoModel
    {
        public OpsServiceFeatureFlagV1InfoModel(string id, string[] usedByProductIds)
        {
            Id = id;
            UsedByProductIds = usedByProductIds;
        }

        public string Description { get; set; }

        public string Id { get; }

        public string InternalDescription { get; set; }

        public string InternalResourceUrl { get; set; }

        public string Name { get; set; }

        public string ResourceUrl { get; set; }

        public string[] UsedByProductIds { get; }

        public string VideoUrl { get; set; }
    }
}
