/*
 * Adds feature flag and user lists, both created empty and filled in place, and an email settings
 * string with a private setter.
 */
using System.Collections.Generic;

namespace Evvitor.Web.Models
{
    public class CreateStorageModel : StorageModel
    {
        public List<FeatureFlagModel> FeatureFlags { get; } = new List<FeatureFlagModel>();

        public string EmailSettings { get; private set; }

        public List<CreateUserModel> Users { get; } = new List<CreateUserModel>();
    }
}
