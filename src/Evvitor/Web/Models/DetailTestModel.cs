/*
 * Wraps an id and the entity loaded for it by origin key from the current web application's
 * storage at construction; ToString returns the id.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.WebUtilities;

namespace Evvitor.Web.Models
{
    public class DetailTestModel
    {
        public DetailTestModel(string id)
        {
            Id = id;
            Entity = StorageUtility.LoadByOriginKey<IEntity>(WebApplication.Current.StorageContext.Storage, id);
        }

        public IEntity Entity { get; private set; }

        public string Id { get; private set; }

        public override string ToString() => Id;
    }
}
