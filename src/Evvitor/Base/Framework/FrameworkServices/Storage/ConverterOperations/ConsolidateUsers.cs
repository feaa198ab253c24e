/*
 * Merges duplicate users that share the same value in a key attribute. Run loads the users of the
 * configured types and groups them by that key value read in the invariant culture. In every group
 * with more than one user, the first user becomes the master and the rest are passed to
 * Consolidate. Consolidate finds every entity whose linked-entity attributes refer to a slave
 * user's origin key. It rewrites those "||"-separated reference lists to point at the master
 * instead, then deletes the slave users. If settings is null, neither the user types nor the key
 * attribute type is set.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class ConsolidateUsers : CustomStorageOperationBase
    {
        private readonly IContext _context;
        private readonly string _keyAttributeType;
        private OperationSetting _settings;
        private HashSet<string> _userTypes;

        public ConsolidateUsers(IContext context, OperationSetting settings)
        {
            _context = context;
            _settings = settings;

            if (_settings != null)
            {
                // The user types come from a split of the setting value; when the setting is
                // absent the set is empty and Run finds no users.
                if (_settings.TryGetValue("UserTypes", out KeyValueSetting value))
                {
                    _userTypes = _settings.TryGetValue("UserTypes", out value)
                                            ? value.SplitValueToHashSet()
                                            : new HashSet<string>();
                }
                else
                {
                    _userTypes = new HashSet<string>();
                }

                // The key attribute defaults to "AT_ID" when no "KeyAttribute" setting is given.
                _keyAttributeType = _settings.TryGetValue("KeyAttribute", out value)
                                            ? value.Value
                                            : "AT_ID";
            }
        }

        public override bool Run(IStorage context, ConverterOptions options)
        {
            // The result of the storage query is filtered again on type, so only users whose type
            // is in the configured set are grouped.
            IEnumerable<IUser> users = context.FindEntities<IUser>(null, _userTypes)
                                            .Where((u) => u.Type.In(_userTypes));

            Dictionary<string, List<IUser>> duplicatedUsers = new Dictionary<string, List<IUser>>();

            foreach (IUser user in users)
            {
                string keyValue = user.GetAttributeValue<string>(_keyAttributeType, CultureInfo.InvariantCulture);

                // Users with no value for the key attribute are never treated as duplicates of
                // anyone.
                if (keyValue != null)
                {
                    if (!duplicatedUsers.ContainsKey(keyValue))
                    {
                        duplicatedUsers[keyValue] = new List<IUser>() { user };
                    }
                    else
                    {
                        duplicatedUsers[keyValue].Add(user);
                    }
                }
            }

            foreach (KeyValuePair<string, List<IUser>> userPair in duplicatedUsers)
            {
                // Groups with exactly one user need no merging; every larger group keeps its first
                // user, in query order, as master and hands the rest to Consolidate.
                if (userPair.Value.Count != 1)
                {
                    IUser masterUser = userPair.Value.First();
                    List<IUser> slaveUsers = new List<IUser>();

                    if (masterUser != null)
                    {
                        for (int i = 1; i < userPair.Value.Count; i++)
                        {
                            slaveUsers.Add(userPair.Value[i]);
                        }

                        Consolidate(masterUser, slaveUsers);
                    }
                }
            }

            // Always reports success, whether or not any duplicates were found.
            return true;
        }

        private void Consolidate(IUser masterUser, List<IUser> slaveUsers)
        {
            if (masterUser == null || slaveUsers.IsEmpty())
            {
                return;
            }

            IStorage storage = masterUser.Storage;

            // The method definition from the application layer context supplies the attribute
            // types that are searched for references.
            IMethod method
                = storage.GetFromApplicationLayerStorage<IMethod>(als => als.Context.Method);

            // References are stored as origin keys wrapped in "||" separators, so the slave keys
            // are collected once and used both for the storage filter and for the text replacement
            // below.
            HashSet<string> slaveKeys = new HashSet<string>(slaveUsers.Select(u => u.OriginKey));

            // The query ORs together one Contains filter per pair of LinkedEntity attribute type
            // and slave key, so an entity matches if any such attribute mentions any slave as
            // "||key||".
            IEnumerable<IEntity> userDependants =
                       storage.FindEntities(
                                Enumerable.Empty<OrderByAttribute>(),
                                -1,
                                null,
                                null,
                                new Or(method.AttributeTypes.Values
                                                         .Where(a => a.DataType == AttributeDataType.LinkedEntity)
                                                         .SelectMany(
                                                            a => slaveKeys.Select(
                                                                            k => new ViewAttributeFilter(
                                                                                                    a.Key,
                                                                                                    $"||{k}||",
                                                                                                    ViewAttributeFilter
                                                                                                        .ViewAttributeFilterOperator
                                                                                                        .Contains)))
                                                        ),
                                CultureInfo.InvariantCulture,
                                null,
                                null,
                                null,
                                LastVersionStrategy.DetectFromRole);

            // Only attribute instances whose string value actually holds a slave token are
            // rewritten; other attributes of the matched entities are left alone.
            IEnumerable<IAttribute> attributeInstances = userDependants
                                                            .SelectMany(e => e.GetAttributes(
                                                                                null,
                                                                                CultureInfo.InvariantCulture.YieldThis()))
                                                            .Where(a => a.Value is string value
                                                                        && slaveKeys.Any(s => value.Contains($"||{s}||")));

            // The pattern matches any whole slave key between "||" separators. The leading "||" of
            // each entry stays in place, so removing a match leaves the surrounding separators well formed.
            Regex regex = new Regex(@"(?<=\|\|)(?:" + string.Join("|", slaveKeys.Select(Regex.Escape)) + @")\|\|");

            foreach (IAttribute attrI in attributeInstances)
            {
                string currentValue = attrI.Value as string;

                // Example with master m and slaves s1, s2: "||a||s1||s2||" lacks m, so the first
                // slave match becomes m giving "||a||m||s2||", and the next line removes s2 to
                // give "||a||m||"; "||m||s1||" already holds m and simply becomes "||m||".
                if (!currentValue.Contains($"||{masterUser.OriginKey}||"))
                {
                    // Only one slave reference is replaced by the master key, so the master
                    // appears once even when several slaves were listed.
                    currentValue = regex.Replace(attrI.Value as string, masterUser.OriginKey + "||", 1);
                }

                attrI.Value = regex.Replace(currentValue, string.Empty);
            }

            List<IEntity> entities = new List<IEntity>();

            foreach (IUser slaveUser in slaveUsers)
            {
                entities.Add(slaveUser);
            }

            // The slave users are deleted only after every reference to them has been redirected
            // to the master.
            storage.Delete(entities);
        }
    }
}
