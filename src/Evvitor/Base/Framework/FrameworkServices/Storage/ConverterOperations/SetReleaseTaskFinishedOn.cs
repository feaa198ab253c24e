/*
 * Back-fills the finished-on date of release tasks found in release-cycle state diagrams. Run
 * walks every diagram of the release-cycle-state type, loads the entity the diagram belongs to
 * through its origin-key attribute, and visits each release-task shape. Tasks that are still
 * created or to-do, or that already have a finished date, are skipped. For the rest, the date is
 * chosen by matching the task's transition key against two configurable substring sets.
 * GetFirstConnectedTargetShape serves the intermediate case by following outgoing connections to
 * the next state shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class SetReleaseTaskFinishedOn : CustomStorageOperationBase
    {
        private const string ATX_CHNG_ON = "ATX_CHNG_ON";
        private const string ATX_CRT_ON = "ATX_CRT_ON";
        private const string ATX_FINISHED_ON = "ATX_FINISHED_ON";
        private const string ATX_REL_ON = "ATX_REL_ON";
        private const string ATX_TASK_STATUS = "ATX_TASK_STATUS";

        private const string AVTX_TASK_STATUS_CREATED = "AVTX_TASK_STATUS_CREATED";
        private const string AVTX_TASK_STATUS_TODO = "AVTX_TASK_STATUS_TODO";
        private const string AVTX_TASK_STATUS_RELEASE_APPROVED = "AVTX_TASK_STATUS_RELEASE_APPROVED";

        private const string AttributeOriginKey = "application/x-attribute.originkey";
        private const string AttributeTransitionKey = "application/x-attribute.release-cycle.transition-key";

        private const string MTX_RELEASE_CYCLE_STATE = "MTX_RELEASE_CYCLE_STATE";

        private const string STX_EV_INTERMEDIATE = "STX_EV_INTERMEDIATE";
        private const string STX_EV_STATE_CHANGED = "STX_EV_STATE_CHANGED";
        private const string STX_FUNC_SYSTASK_RELEASE = "STX_FUNC_SYSTASK_RELEASE";

        /// <summary>
        /// Substrings that mark a transition as intermediate; defaults to ToReadyForQA when
        /// IntermediateTransitions is not configured.
        /// </summary>
        private readonly HashSet<string> _intermediateTransitions;
        /// <summary>
        /// Substrings that mark a transition as leading to release; defaults to ToReadyForRelease
        /// when ToReleasedTransitions is not configured.
        /// </summary>
        private readonly HashSet<string> _toReleasedTransitions;

        /// <summary>
        /// A configured setting replaces its default set entirely rather than adding to it.
        /// </summary>
        public SetReleaseTaskFinishedOn(OperationSetting setting)
        {
            _intermediateTransitions = setting.TryGetValue("IntermediateTransitions", out var intermediateTransitionsSetting)
                ? intermediateTransitionsSetting.SplitValueToHashSet()
                : new HashSet<string>{ "ToReadyForQA" };
            _toReleasedTransitions = setting.TryGetValue("ToReleasedTransitions", out var toReleasedTransitionsSetting)
                ? toReleasedTransitionsSetting.SplitValueToHashSet()
                : new HashSet<string>{ "ToReadyForRelease" };
        }

        /// <summary>
        /// Returns true when at least one release task received a finished-on value.
        /// </summary>
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            var diagrams = storage.FindEntities<IDiagram>(null, new[] { MTX_RELEASE_CYCLE_STATE }, null, null, null, null, PermissionType.None);
            var executed = false;
            foreach (var diagram in diagrams)
            {
                // Diagrams whose owner cannot be loaded are skipped, because the release branches
                // read the owner's release date.
                var ownerEntity = StorageUtility.LoadByOriginKey<IEntity>(storage, StorageUtility.GetAttributeValue<string>(diagram, AttributeOriginKey));
                if (ownerEntity == null)
                {
                    continue;
                }
                var releaseShapes = diagram.GetShapes(new [] { STX_FUNC_SYSTASK_RELEASE });
                foreach (var releaseShape in releaseShapes)
                {
                    var releaseTask = releaseShape.Item;
                    var taskStatus = StorageUtility.GetAttributeValue<string>(releaseTask, ATX_TASK_STATUS);
                    // Only tasks past the created and to-do statuses are treated as done; a
                    // missing status counts as not started.
                    if (taskStatus == null
                        || taskStatus.Equals(AVTX_TASK_STATUS_CREATED, StringComparison.Ordinal)
                        || taskStatus.Equals(AVTX_TASK_STATUS_TODO, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    // An existing finished date is never overwritten, so running the operation
                    // again leaves earlier results as they are.
                    if (StorageUtility.GetAttributeValue<DateTime?>(releaseTask, ATX_FINISHED_ON) != null)
                    {
                        continue;
                    }
                    var transitionKey = StorageUtility.GetAttributeValue<string>(releaseTask, AttributeTransitionKey);
                    // Cases are tested in order with a substring match, so a key containing both
                    // an intermediate and a to-released substring takes the intermediate branch. A
                    // null key matches neither pattern and falls to the default branch.
                    switch (transitionKey)
                    {
                        case string s when _intermediateTransitions.Any(s.Contains):
                        {
                            // An intermediate task finishes when the next state after it was
                            // created, or at its own creation time when no target shape is
                            // reached.
                            var nextState = GetFirstConnectedTargetShape(releaseShape);
                            var item = nextState?.Item ?? releaseTask;
                            var creationOn = StorageUtility.GetAttributeValue<DateTime>(item, ATX_CRT_ON);
                            StorageUtility.SetAttributeValue(releaseTask, ATX_FINISHED_ON, creationOn);
                            break;
                        }
                        case string s when _toReleasedTransitions.Any(s.Contains):
                        {
                            // For a transition to release, the finish time is the earlier of the
                            // task's last change and the owner's release date; a change at day 10
                            // and a release at day 8 give day 8. Without a release date, the
                            // task's creation time is used.
                            var releaseOn = StorageUtility.GetAttributeValue<DateTime?>(ownerEntity, ATX_REL_ON);
                            if (releaseOn == null)
                            {
                                var creationOn = StorageUtility.GetAttributeValue<DateTime>(releaseTask, ATX_CRT_ON);
                                StorageUtility.SetAttributeValue(releaseTask, ATX_FINISHED_ON, creationOn);
                            }
                            else
                            {
                                var changeOn = StorageUtility.GetAttributeValue<DateTime>(releaseTask, ATX_CHNG_ON);
                                StorageUtility.SetAttributeValue(releaseTask, ATX_FINISHED_ON, changeOn > releaseOn.Value ? releaseOn : changeOn);
                            }
                            break;
                        }
                        default:
                        {
                            // Approved tasks take the owner's release date when one exists and
                            // otherwise their last change time; any other status uses the last
                            // change time.
                            if (taskStatus.Equals(AVTX_TASK_STATUS_RELEASE_APPROVED, StringComparison.Ordinal))
                            {
                                var changeOn = StorageUtility.GetAttributeValue<DateTime>(releaseTask, ATX_CHNG_ON);
                                var releaseOn = StorageUtility.GetAttributeValue<DateTime?>(ownerEntity, ATX_REL_ON);
                                StorageUtility.SetAttributeValue(releaseTask, ATX_FINISHED_ON, releaseOn ?? changeOn);
                            }
                            else
                            {
                                var changeOn = StorageUtility.GetAttributeValue<DateTime>(releaseTask, ATX_CHNG_ON);
                                StorageUtility.SetAttributeValue(releaseTask, ATX_FINISHED_ON, changeOn);
                            }
                            break;
                        }
                    }
                    // Reached for every task that passed the skip checks, whichever branch set the
                    // date.
                    executed = true;
                }
            }
            return executed;
        }

        /// <summary>
        /// Follows the first outgoing connection recursively and steps over other shapes until it
        /// reaches an intermediate or state-changed event, or a release task whose transition leads
        /// to release. Returns null as soon as a shape has no connected target.
        /// </summary>
        private IShape GetFirstConnectedTargetShape(IShape c)
        {
            var shape = ShapeUtility.GetConnectedTargetShapes(c, null, null).FirstOrDefault();
            if (shape != null)
            {
                // A missing transition key becomes an empty string so that the substring test
                // below can run without a null check.
                var transition = StorageUtility.GetAttributeValue<string>(shape.Item, AttributeTransitionKey) ?? string.Empty;
                if (shape.Type != STX_EV_INTERMEDIATE && shape.Type != STX_EV_STATE_CHANGED)
                {
                    if (shape.Type != STX_FUNC_SYSTASK_RELEASE || !_toReleasedTransitions.Any(transition.Contains))
                    {
                        shape = GetFirstConnectedTargetShape(shape);
                    }
                }
            }
            return shape;
        }
    }
}
