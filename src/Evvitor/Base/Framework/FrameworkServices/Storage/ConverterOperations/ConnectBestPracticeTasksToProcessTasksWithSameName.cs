/*
 * Links function shapes in a diagram to best-practice tasks that have the same name. It groups the
 * diagram's "ST_FUNC" shapes by their name in the context's default data culture. It then runs a
 * single query for "OTX_BEST_PRACTICE_TASK" items whose name equals any of those names. Each shape
 * of a matching name that has no best-practice-task shape connected yet is connected to the first
 * item found under that name. Run returns true only if at least one connection was made.
 * Exceptions thrown while connecting are logged and not rethrown, and the closing summary message
 * is written in every case.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    internal class ConnectBestPracticeTasksToProcessTasksWithSameName : CustomEntityOperationBase
    {
        private readonly IContext _context;

        public ConnectBestPracticeTasksToProcessTasksWithSameName(IContext context, OperationSetting settings)
        {
            _context = context;
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            var changed = false;
            var diagram = entity as IDiagram;
            if (diagram == null)
            {
                return false;
            }

            var storage = diagram.Storage;
            var funcShapes = diagram.GetShapes("ST_FUNC");
            // All shapes with the same name fall into one group, and shapes without a name share
            // the empty-string key. For example, shapes named "Approve", "Approve" and "Ship" give
            // two keys, the first holding two shapes.
            var lookupByTaskName = funcShapes.ToLookup(x => x.Item.GetAttributeValue("AT_NAME", string.Empty, this._context.DefaultDataCulture), y => y);

            var viewAttributeFilters = new List<ViewAttributeFilter>();
            // Each distinct name adds one Equals filter. The Or built below turns them into a
            // single query that matches any of the names.
            foreach (var taskName in lookupByTaskName)
            {
                var attributeFilter = new ViewAttributeFilter("AT_NAME", taskName.Key, ViewAttributeFilter.ViewAttributeFilterOperator.Equals);
                viewAttributeFilters.Add(attributeFilter);
            }

            // Only items of the best-practice task type string are searched, with the last version
            // detected from the role and the OpenElement permission type.
            var boTasks = storage.FindEntities(null, -1, typeof(IItem).YieldThis(), "OTX_BEST_PRACTICE_TASK".YieldThis(), new Or(viewAttributeFilters), _context.DefaultDataCulture, null, null, null, LastVersionStrategy.DetectFromRole, PermissionType.OpenElement).OfType<IItem>();
            var lookupByBpTaskName = boTasks.ToLookup(x => x.GetAttributeValue("AT_NAME", string.Empty, this._context.DefaultDataCulture), y => y);

            try
            {
                foreach (var bpTask in lookupByBpTaskName)
                {
                    // When several best-practice tasks share a name, only the first in the group
                    // is used as the connection target.
                    var targetShape = bpTask.FirstOrDefault();
                    if (targetShape == null)
                    {
                        continue;
                    }
                    
                    // An ILookup indexer returns an empty sequence for an absent key, so a name
                    // with no function shape simply connects nothing.
                    var shapes = lookupByTaskName[bpTask.Key];
                    foreach (var funcShape in shapes)
                    {
                        var connectedShapes = funcShape.GetConnectedShapes("ST_BEST_PRACTICE_TASK", null);
                        // Shapes that already have a best-practice task attached are skipped, so a
                        // second run does not add a second connection.
                        if (connectedShapes.IsEmpty())
                        {
                            // The connection is created in both directions, and the connection
                            // objects returned through the out parameters are discarded.
                            funcShape.Connect(targetShape, out var _, out var _, null, Direction.Both);
                            options?.EventLog?.LogInformation(0, "Successfully connected 'task' with 'best practice tasks' of name: {Key}.", bpTask.Key);
                            changed = true;
                        }
                    }
                }

            }
            catch (System.Exception ex)
            {
                LoggingUtility.LogException(ex);
            }
            options?.EventLog?.LogInformation(0, "Successfully connected all tasks with best practice tasks of same name.");
            return changed;
        }
    }
}
