/*
 * Checks that every update step listed by the validator storage's "Update" converter is recorded
 * as done in the target storage. It reads the done ids from the target and collects the
 * converter's entry ids into a set. If any are missing, it logs one informational event and yields
 * one error result naming them; otherwise it yields nothing. As an iterator, Validate runs none of
 * this until its result is enumerated.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageValidator;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.Validators
{
    public class CheckUpdateExecuted : IValidator
    {
        #region Public Methods and Operators

        /// <summary>
        /// The validate.
        /// </summary>
        /// <param name="validatorStorage">
        /// The storage where the validators are defined.
        /// </param>
        /// <param name="storage">
        /// The storage to be validated.
        /// </param>
        /// <returns>
        /// The <see cref="IEnumerable{T}"/>.
        /// </returns>
        public IEnumerable<OperationDataResult<IValidator>> Validate(IStorage validatorStorage, IStorage storage)
        {
            var targetDoneIds = storage.GetObject<DoneUpdateIds>();
            var converter = validatorStorage.GetObject<Converter>("Update");
            // Duplicate entry ids collapse into one set member, so each missing step is reported
            // once.
            var updateIds = converter.OrderedEntries?.Select(e => e.Id).ToHashSet();

            // A missing DoneUpdateIds object counts as nothing done, so every id is reported.
            // Example: ids {A, B, C} with done {A, C} give a message ending "B.".
            if (targetDoneIds == null || !updateIds.All(e => targetDoneIds.Contains(e)))
            {
                // This query is deferred and is evaluated again by each string.Join below.
                var missingIds = updateIds.Where(e => targetDoneIds == null || !targetDoneIds.Contains(e));
                storage.GetEventLog(null).LogEvent(
                        this,
                        TraceEventType.Information,
                        0,
                        "The configuration was not fully applied to the storage, please try again. If the problem persists, contact the evvitor support. The following steps could not be performed: {MissingIds}.",
                        string.Join(", ", missingIds));

                // The same text as the log entry, but with the ids written inline instead of the
                // {MissingIds} placeholder.
                yield return new OperationDataResult<IValidator>(
                    this,
                    OperationResultType.Error,
                    "The configuration was not fully applied to the storage, please try again. If the problem persists, contact the evvitor support. The following steps could not be performed: " +
                    string.Join(", ", missingIds) + ".");
            }
        }

        #endregion
    }
}
