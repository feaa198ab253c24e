/*
 * Makes sure an item has a connection to one fixed target item. The target is named by the
 * required "TargetOriginKey" setting, and the optional "ConnectionType" setting limits the
 * connection to one type name. Run changes nothing and returns false when the entity is null or
 * not an item, when the target cannot be loaded, or when a connection of that type already exists.
 * Otherwise it creates the connection toward the target and returns whether that succeeded.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using System;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class EnsureConnectionExist : CustomEntityOperationBase
    {
        private readonly string _connectionType;
        private readonly string _targetOriginKey;

        public EnsureConnectionExist(IContext context, OperationSetting settings)
        {
            // With null settings no exception is thrown and both fields stay null.
            if (settings != null)
            {
                if (!settings.TryGetValue("TargetOriginKey", out var value))
                {
                    throw new ArgumentException($"TargetOriginKey was not supplied");
                }

                _targetOriginKey = value.Value;

                // A null connection type means connections of any type are accepted.
                _connectionType = settings.TryGetValue("ConnectionType", out value) ? value.Value : null;
            }
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            if (entity == null)
            {
                return false;
            }

            if (!(entity is IItem item))
            {
                options?.EventLog.LogWarning(0, "Given entity is not IItem type");
                return false;
            }

            // The target is loaded on every call from the storage of the entity being converted.
            var targetEntity = entity.Storage.LoadByOriginKey<IItem>(_targetOriginKey);
            if (targetEntity == null)
            {
                options?.EventLog.LogWarning(0, "Given target entity not found by origin key");
                return false;
            }

            // An existing connection makes the run a no-op, so repeated conversions do not add
            // duplicates.
            var connection = item.GetConnectionItem(targetEntity, _connectionType);
            if (connection != null)
            {
                return false;
            }

            var result = StorageUtility.Connect(item, targetEntity, out _, out _, out _, out _,
                it => _connectionType == null || it.Name == _connectionType, Direction.Target, false);

            if (!result)
            {
                options?.EventLog.LogWarning(0, "Connection was not sucesfully created");
                return false;
            }
            return true;
        }
    }
}
