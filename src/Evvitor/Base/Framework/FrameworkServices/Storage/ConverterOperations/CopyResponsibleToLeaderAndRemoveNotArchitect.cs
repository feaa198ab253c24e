/*
 * For each organisational unit, copies all responsible persons into the leader attribute. It keeps
 * as responsible only those keys that do not belong to a loaded user lacking the architect role,
 * so keys whose user cannot be loaded stay responsible. Example: responsible keys A (architect), B
 * (non-architect) and C (no user found) give responsible A and C, and leader A, B and C. Run
 * always returns true.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class CopyResponsibleToLeaderAndRemoveNotArchitect : CustomStorageOperationBase
    {
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            IEnumerable<IItem> units =
                storage.FindEntities<IItem>(null, new HashSet<string> { "OT_ORG_UNIT" }, null, null, null, null,
                    PermissionType.OpenElement);

            foreach (IItem unit in units)
            {
                List<string> respKeys = RelatedEntitiesContext.GetOriginKeys(unit, "AT_PERS_RESP", null).ToList();

                if (respKeys.IsEmpty())
                    continue;

                // Сбор всех ответственных пользователей без роли архитектора.
                HashSet<IUser> notArchitect = new HashSet<IUser>();

                foreach (string respKey in respKeys)
                {
                    IUser user = storage.LoadByOriginKey<IUser>(respKey);

                    if (user != null && !user.IsInRole(Role.Architect))
                    {
                        notArchitect.Add(user);
                    }
                }

                // Except also drops duplicate keys, so the responsible list is written back
                // without repeats, while the leader list keeps the original order and any
                // duplicates.
                IEnumerable<string> res = respKeys.Except(notArchitect.Select(na => na.OriginKey));

                // устанавливается ответственность без пользователей, не имеющих роли архитектора
                RelatedEntitiesContext.SetOriginKeys(unit, "AT_PERS_RESP", res.IsEmpty() ? null : res, null);
                // The leader value is overwritten with the full original responsible list, not
                // merged with any earlier leader value.
                RelatedEntitiesContext.SetOriginKeys(unit, "ATX_LEADER", respKeys.IsEmpty() ? null : respKeys, null);
            }

            return true;
        }
    }
}
