/*
 * Queues a permission recalculation for a configured set of users. The constructor reads
 * UserOriginKeys (required), RunSynchronously and MaxSyncRetries from the operation settings. Run
 * loads a user for each key and drops keys that resolve to nothing. It wraps the users as context
 * proxies and hands one TaskRecalculatePermissionsForUser to PermissionCalculationQueue, logging
 * begin and end with the elapsed time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Permissions;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	/// <summary>
	/// Recalculates permissions for the specified list of users.
	/// </summary>
	public class RecalcMultipleUserPermissions : CustomStorageOperationBase
    {
        private readonly IContext _context;
        private readonly int _maxSyncRetries;
        private readonly bool _runSynchronously;
        private readonly HashSet<string> _userKeys;

        /// <summary>
        /// Initializes a new instance of the <see cref="RecalcMultipleUserPermissions"/> class.
        /// </summary>
        public RecalcMultipleUserPermissions(IContext context, OperationSetting settings)
        {
            _context = context;
            // When MaxSyncRetries is absent or has a null value, -1 is passed on; how the queue
            // treats it is decided there.
            _maxSyncRetries = settings.TryGetValue("MaxSyncRetries", out var maxRetriesSetting) && maxRetriesSetting?.Value != null ? maxRetriesSetting.ValueToInt() : -1;
            // RunSynchronously defaults to true. A missing or null setting makes the negated part
            // true, so ValueToBool is consulted only when a value exists, e.g. missing gives true
            // and a false value gives false.
            _runSynchronously = !(settings.TryGetValue("RunSynchronously", out var runSyncSetting) && runSyncSetting?.Value != null) || runSyncSetting.ValueToBool();
            if (!settings.TryGetValue("UserOriginKeys", out var userOriginKeysSetting))
            {
                throw new ArgumentException("The setting 'UserOriginKeys' is missing.", nameof(settings));
            }

            // Keys are split into a hash set, so duplicate origin keys load each user only once.
            _userKeys = userOriginKeysSetting.SplitValueToHashSet();
        }

        private static string GetLogText(IStorage storage)
        {
            return storage != null
                ? storage.GetType().Name
                : "null";
        }

        /// <inheritdoc />
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            // A null storage returns false before anything is loaded or logged.
            if (storage == null) return false;

            // Keys that load no user are dropped; if none resolve, an empty array is still queued.
            var users = _userKeys
                .Select(x => StorageUtility.LoadByOriginKey<IUser>(storage, x))
                .ExcludeNullValues()
                .Select(x => ProxyBase.Get(_context, x))
                .ToArray();

            // With no options or no event log given, messages go to the system event log.
            LoggingUtility.LogInformation(options?.EventLog ?? ExternalServices.SystemEventLog, 0,
                "BEGIN: RecalcMultipleUserPermissions.Run() for storage {storage}", GetLogText(storage));
            // The stopwatch spans only the EnqueueTask call, so how much of the recalculation it
            // covers depends on whether the queue runs the task synchronously.
            var sw = new Stopwatch();
            sw.Start();
            PermissionCalculationQueue.EnqueueTask(new TaskRecalculatePermissionsForUser(users, _context), _runSynchronously, _maxSyncRetries);
            LoggingUtility.LogInformation(options?.EventLog ?? ExternalServices.SystemEventLog, 0,
                "END: RecalcMultipleUserPermissions.Run() finished for storage {storage}, it took {Elapsed}", GetLogText(storage), sw.Elapsed);
            return true;
        }
    }
}
