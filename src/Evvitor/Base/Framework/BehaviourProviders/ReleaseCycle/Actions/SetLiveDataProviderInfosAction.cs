/*
 * For every function shape in the entity's diagram, collects the live data providers feeding the
 * KPIs that the function is measured by, and stores the list on the shape as JSON. The path runs
 * from shape to connected KPI containers, to their latest viewer-role versions, to the application
 * systems they run on, and then to each system's latest version. That version's provider id is
 * parsed as a Guid. An instance id is then resolved for each provider, either by building a JSON
 * descriptor from a connected best-practice task or by reading it from the connection between
 * function and KPI container. Nothing runs unless the live data service product is connected.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Services.OperationsService.Models;
using System;
using Newtonsoft.Json;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions
{
    public class SetLiveDataProviderInfosAction : WorkflowActionBase
    {
        #region [Internal]

        /// <summary>
        /// One provider entry per KPI container and system pair: the provider Guid, the resolved
        /// instance id, and the origin keys of the KPI container item and system item it came from.
        /// </summary>
        public class LiveDataProviderInfo
        {
            #region Ctor

            public LiveDataProviderInfo(
                Guid liveDataProviderId,
                string instanceId,
                string kpiContainerId,
                string systemContainerId)
            {
                LiveDataProviderId = liveDataProviderId;
                InstanceId = instanceId;
                KpiContainerId = kpiContainerId;
                SystemContainerId = systemContainerId;
            }

            #endregion

            #region Nested Properties

            public string InstanceId { get; set; }
            public string KpiContainerId { get; set; }
            public Guid LiveDataProviderId { get; set; }
            public string SystemContainerId { get; set; }

            #endregion
        }

        /// <summary>
        /// The wrapper is serialized as a whole, so the stored JSON is an object with a Values
        /// array rather than a bare array.
        /// </summary>
        public class LiveDataProviderInfos
        {
            #region Ctor

            public LiveDataProviderInfos()
            {
                Values = new List<LiveDataProviderInfo>();
            }

            #endregion

            #region Nested Properties

            public List<LiveDataProviderInfo> Values { get; set; }

            #endregion
        }

        private const string LIVE_DATA_SERVICE_PRODUCT_ID = "service-livedata";

        #endregion


        #region [Private]

        /// <summary>
        /// Returns null when the live data service is not registered, the product is not connected,
        /// or the service returns no provider list. Otherwise it returns the first provider whose
        /// Id matches, or null when none matches.
        /// </summary>
        private ProductInstanceDto GetLiveDataProviderInstance(IContext context, string liveDataProviderId)
        {
            var liveDataService = ServiceLocator.Current.GetService<ILiveDataService>();
            if (liveDataService == null || !context.Configuration.ConnectedServerProducts.Contains(LIVE_DATA_SERVICE_PRODUCT_ID))
            {
                return null;
            }

            var liveDataProviders = liveDataService.GetLiveDataProviders(context);
            if (liveDataProviders == null)
            {
                return null;
            }

            return liveDataProviders.FirstOrDefault(x => x.Id.Equals(liveDataProviderId));
        }

        private void SetLiveDataProviderInfos(IEntity entity, LiveDataProviderInfos liveDataProviderInfos)
        {
            if (entity == null) throw new ParameterException("entity", nameof(SetLiveDataProviderInfos));

            // The attribute write runs in its own transaction on the entity's storage and is
            // committed at once, so each shape's infos are persisted separately.
            using (var ts = new TransactionScope(entity.Storage))
            {
                // The value is supplied as a delegate that serializes the whole infos object to
                // JSON.
                entity.SetAttributeValue("ATX_LIVE_DATA_PROVIDER_INFOS",
                    c => JsonConvert.SerializeObject(liveDataProviderInfos));
                ts.Commit();   
            }
        }

        private bool TryGetInstanceId(IContext context, string liveDataProviderId, IItem task, IItem kpiContainer, out string instanceId)
        {
            // Set first so that the early returns leave null in the out value.
            instanceId = null;
            
            var liveDataProvider = GetLiveDataProviderInstance(context, liveDataProviderId);
            if (liveDataProvider == null)
            {
                return false;
            }

            var providerType = liveDataProvider.ProductEnvironmentId;
            // One provider environment id gets an instance id composed from best-practice task
            // attributes; every other provider type reads an instance id stored on the connection
            // item instead.
            if (providerType == "celonis-external-data-provider")
            {
                var connectedPracticeTask = task.GetConnectedItems("OTX_BEST_PRACTICE_TASK_CONTAINER", "CT_IS_NEEDED_BY").FirstOrDefault();
                
                if (connectedPracticeTask != null)
                {
                    // The best-practice task is resolved to its latest version for the current
                    // user entity in the viewer role, and its attributes are read from that
                    // version.
                    var connectedPracticeTaskEntity =
                        context.Behaviours.ReleaseBehaviour.GetLastVersionEntity(connectedPracticeTask, Role.Viewer,
                            context.Storage.CurrentUserEntity, LastVersionStrategy.DetectFromRole, false);
                    if (connectedPracticeTaskEntity != null)
                    {
                        var modelKey = connectedPracticeTaskEntity.GetAttributeValue<string>("ATX_CELONIS_KNOWLEDGE_MODEL_KEY") ?? string.Empty;
                        var celonisRecordId = connectedPracticeTaskEntity.GetAttributeValue<string>("ATX_CELONIS_RECORD_ID") ?? string.Empty;
                        var celonisRecordAttributes = connectedPracticeTaskEntity.GetAttributeValue<string>("ATX_CELONIS_RECORD_ATTRIBUTE") ?? string.Empty;
                        var bestpracticeTaskId = connectedPracticeTaskEntity.GetAttributeValue<string>("AT_ID") ?? string.Empty;

                        // All four attributes must be non-blank. Missing values were turned into
                        // empty strings above, so any absent one ends the lookup with false.
                        if (string.IsNullOrWhiteSpace(modelKey) || string.IsNullOrWhiteSpace(celonisRecordId) ||
                            string.IsNullOrWhiteSpace(celonisRecordAttributes) || string.IsNullOrWhiteSpace(bestpracticeTaskId))
                        {
                            return false;
                        }

                        // The KPI id is the origin key of the KPI container item passed in, not of
                        // its version entity.
                        var celonisInstanceId =
                            new CelonisInstanceId
                            {
                                BestPracticeTaskId = bestpracticeTaskId,
                                KnowledgeModelKey = modelKey,
                                KpiId = kpiContainer.OriginKey,
                                RecordAttribute = celonisRecordAttributes,
                                RecordId = celonisRecordId
                            };

                        // Serialized without indentation into a single-line JSON string, which
                        // becomes the instance id.
                        instanceId = JsonConvert.SerializeObject(celonisInstanceId, Formatting.None);
                    }
                }
            }
            else
            {
                // The instance id is taken from the connection item between the function shape's
                // item and the KPI container.
                var systemInterface = task.GetConnectionItem(kpiContainer);
                instanceId = systemInterface.GetAttributeValue<string>("ATX_INSTANCE_ID");
            }
            // When no best-practice task or task version was found, instanceId stays null and the
            // result is false.
            return !string.IsNullOrWhiteSpace(instanceId);
        }

        #endregion

        #region IWorkflowAction implementation

        public override bool Execute(IContext context, IEntity entity, IEntity parentEntity, IUser user, ReleaseCycleTransition transition)
        {
            if (context == null) throw new ParameterException("context", nameof(Execute));
            if (entity == null) throw new ParameterException("entity", nameof(Execute));
            if (user == null) throw new ParameterException("user", nameof(Execute));

            // The product is checked here as well as in the provider lookup, so without it no
            // shape is modified and the action returns false.
            if (!context.Configuration.ConnectedServerProducts.Contains(LIVE_DATA_SERVICE_PRODUCT_ID)) return false;

            var releaseCycleBehaviour = context.Behaviours.ReleaseBehaviour;
            if (releaseCycleBehaviour == null) {
                return false ;
            }
            
            var diagram = entity.GetDiagramOfEntity();
            if (diagram == null) return false;

            // Only shapes of type ST_FUNC that have a non-null item are processed.
            var functionShapeEnumerable = diagram.GetShapes(new[] { "ST_FUNC" }).Select(s => s.Item).ExcludeNullValues();
            foreach (var shape in functionShapeEnumerable)
            {
                var relevantKpiContainerEnumerable = shape.GetConnectedItems("OTX_KPI_CONTAINER", "CTX_TASK_MEASURED_BY");
                // A fresh list is created for each shape, so entries from one function never end
                // up on another.
                var liveDataProviderInfos = new LiveDataProviderInfos();

                foreach (var relevantKpiContainerItem in relevantKpiContainerEnumerable)
                {
                    var relevantKpiContainerEntity = releaseCycleBehaviour.GetLastVersionEntity(
                        relevantKpiContainerItem, Role.Viewer, context.Storage.CurrentUserEntity, LastVersionStrategy.DetectFromRole, false);
                    if (relevantKpiContainerEntity != null)
                    {
                        var relevantKpiContainerItemsystems = relevantKpiContainerEntity.GetItemOfEntity().GetConnectedItems("OTX_APPL_SYS_CONTAINER", "CTX_RUNS_ON");
                        foreach (var systemItem in relevantKpiContainerItemsystems)
                        {
                            var systemContainerEntity = releaseCycleBehaviour.GetLastVersionEntity(systemItem, Role.Viewer,
                                context.Storage.CurrentUserEntity, LastVersionStrategy.DetectFromRole, false);
                            if (systemContainerEntity != null)
                            {
                                var liveDataProviderIdAsString = systemContainerEntity.GetAttributeValue<string>("ATX_LIVE_DATA_PROVIDERS");
                                // The Guid parse only validates the stored value's format; the
                                // original string is what is passed on to look up the provider
                                // instance.
                                if (Guid.TryParse(liveDataProviderIdAsString, out Guid liveDataProviderGuid) && this.TryGetInstanceId(context, liveDataProviderIdAsString, shape, relevantKpiContainerItem, out string instanceId))
                                {
                                    var liveDataProviderInfo = new LiveDataProviderInfo(liveDataProviderGuid, instanceId, relevantKpiContainerItem.OriginKey, systemItem.OriginKey);
                                    if (!liveDataProviderInfos.Values.Contains(liveDataProviderInfo))
                                    {
                                        liveDataProviderInfos.Values.Add(liveDataProviderInfo);
                                    }
                                }
                            }
                        }
                    }
                }

                // Shapes that gathered no entries are not written, so any infos they already hold
                // stay as they are.
                if (liveDataProviderInfos.Values.Count > 0)
                {
                    this.SetLiveDataProviderInfos(shape, liveDataProviderInfos);
                }
            }

            return true;
        }

      
        #endregion        
    }
}
