using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Evvitor.Base;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Automation;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;
using DatabaseStorageImporter = Evvitor.Plugin.GarleTo.StorageExporterImporter.DatabaseStorageImporter;
using LastVersionStrategy = Evvitor.Base.Framework.Storage.LastVersionStrategy;
#if !NETSTANDARD2_0 && !NETSTANDARD2_1
using ContextToken = Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.ContextToken;
#endif

namespace Evvitor.Plugin.LorsaLin
{
    [DiscoverablePlugin("DistributionImporter", true)]
    public class DistributionImporter : SimpleImporter
    {
        private static readonly object _syncLock = new object();

        private static class SettingNames
        {
            public const string MASTER_TOKEN_SETTING = "master-token";
            public const string SETTING_AUTOMATION_KEYS = "automation-keys";
        }

        public override bool IsUpdateImportSupported => true;

        public override string GetDefaultSettings()
        {
            var builder = new SettingsBuilder();

            var tokenSetting = builder.AddNewSetting(SettingNames.MASTER_TOKEN_SETTING);
            tokenSetting.CategoryPath = "";
            tokenSetting.DisplayName = "";
            tokenSetting.SetSettingType(SettingType.CreateTextType(false));
            tokenSetting.IsRequired = true;

            var automationKeysSetting = builder.AddNewSetting(SettingNames.SETTING_AUTOMATION_KEYS);
            automationKeysSetting.CategoryPath = "";
            automationKeysSetting.DisplayName = "";
            automationKeysSetting.SetSettingType(SettingType.CreateTextType(false));
            automationKeysSetting.IsRequired = true;

            return builder.ToXml(nameof(DistributionImporter));
        }

        private static string CreateImporterSettings(IImporter importer, string importStorageFilePath)
        {
            var importerSettingsBuilder = new SettingsBuilder();
            importerSettingsBuilder.FromXml(importer.GetDefaultSettings());
            var importerSettingsCollection = importerSettingsBuilder.ToSettingCollection();
            foreach (var setting in importerSettingsCollection)
            {
                // The import file, also one that is always uploaded.
                var webHandlingType = setting.GetSettingType().GetWebHandlingType(null);
                if (webHandlingType == SettingType.WebHandlingType.File || webHandlingType == SettingType.WebHandlingType.ForceUpload)
                {
                    setting.Value = importStorageFilePath;
                }
            }
            importerSettingsBuilder.FromSettingCollection(importerSettingsCollection);
            return importerSettingsBuilder.ToXml(importer.GetPluginName());
        }

        private static byte[] HandleFailedResponse()
        {
            return new byte[0];
        }

        private static byte[] HandleSuccessResponse(HttpContent content)
        {
            var stream = content.ReadAsStreamAsync().Result;
            var data = new byte[stream.Length];
            stream.Read(data, 0, data.Length);
            return data;
        }

        private static void HandleUserGroup(IEntity sourceEntity, Dictionary<string, IEntity> previousEntitiesFromMaster)
        {
            if (sourceEntity is IUserGroup group)
            {
                if (previousEntitiesFromMaster.IsEmpty())
                {
                    return;
                }
                if (previousEntitiesFromMaster.TryGetValue(group.OriginKey, out IEntity entityFromOldList))
                {
                    if (entityFromOldList is IUserGroup oldList)
                    {
                        var users = group.GetUsers();
                        foreach (var user in oldList.GetUsers().ToList())
                        {
                            if (!users.Select(u => u.OriginKey).Contains(user.OriginKey))
                            {
                                oldList.RemoveUser(user);
                            }
                        }
                    }
                }
            }
        }

        private static bool IsDistributableEntity(ContextToken token, IEntity entity)
        {
            if (token == null)
            {
                return false;
            }
            if (entity == null)
            {
                return false;
            }
            var modelType = MethodHelper.FindEntityType(token.Context.Method, entity);
            if (modelType?.InheritanceHierarchy?.Contains("OTX_CUSTOMIZATION_BASE") == true)
            {
                return false;
            }
            if (entity.Type == "OTX_CONFIGURATION_FACET")
            {
                return false;
            }
            return true;
        }

        private static void ThawOldObjects(ReleaseCycleBehaviourBase rcbb, IEntity entity)
        {
            var reactivateInstance = false;
            var entityReleaseCycleElementType = rcbb?.GetReleaseCycleElementType(entity);
            if (entityReleaseCycleElementType != null)
            {
                reactivateInstance = rcbb.IsInStateExpired(entity) || rcbb.IsInStateCategoryReleased(entity);
            }
            else
            {
                if (entity is IItem item)
                {
                    reactivateInstance = item.GetShapes().Any(s =>
                    {
                        entityReleaseCycleElementType = rcbb?.GetReleaseCycleElementType(s.Diagram);
                        if (entityReleaseCycleElementType == null)
                        {
                            return false;
                        }
                        return rcbb.IsInStateExpired(s.Diagram) || rcbb.IsInStateCategoryReleased(s.Diagram);
                    });
                }
            }

            entity.SetAttributeValue("application/x-attribute.connection-master-entity", null);

            if (!reactivateInstance)
            {
                entity.SetAttributeValue("application/x-attribute.readonly-context", ReadOnlyContext.None);
                entity.SetAttributeValue("application/x-attribute.is-not-deletable", false);
            }
        }

        public virtual byte[] GetExportResultFromMaster(Uri uri, IItem masterConnection, out bool success)
        {
            using (var client = DistributionUtils.CreateClient(uri))
            {
                var token = masterConnection.GetAttributeValue<string>("application/x-attribute.connection-target-token");

                if (!DistributionUtils.Distribute(client, "_api/v1/distribution/secondary/distribute", token, CreateExportTask(), out var location, out var retryInterval))
                {
                    success = false;
                    return HandleFailedResponse();
                }

                Uri exportResultUri = null;

                exportResultUri = WaitForDistributionFinished(client, token, location, retryInterval, exportResultUri);

                // Get Export result from master
                if (exportResultUri?.IsAbsoluteUri == true)
                {
                    var content = DistributionUtils.Get(client, exportResultUri, token);

                    if (content?.StatusCode == HttpStatusCode.OK)
                    {
                        success = true;
                        return HandleSuccessResponse(content.Content);
                    }
                    else
                    {
                        success = false;
                        return HandleFailedResponse();
                    }
                }
                else
                {
                    success = false;
                    return HandleFailedResponse();
                }
            }
        }

        protected override bool DoImport()
        {
            ContextToken = ContextToken.CreatePrivilegedContextToken(ContextToken);

            var masterConnectionSourceToken = GetMasterTokenFromSetting();

            var masterConnection = StorageFindEntitiesUtility.FindEntities(Storage,
                                                                           StorageUtility.YieldThis(new OrderByAttribute("AT_ID", true, AttributeDataType.SingleLineText, true)),
                                                                           -1,
                                                                           StorageUtility.YieldThis(typeof(IItem)).ToArray(),
                                                                           new[] { "OTX_MASTER_STORAGE" },
                                                                           new ViewAttributeFilter("application/x-attribute.connection-source-token", masterConnectionSourceToken, ViewAttributeFilter.ViewAttributeFilterOperator.Equals),
                                                                           null,
                                                                           null,
                                                                           null,
                                                                           null,
                                                                           default(LastVersionStrategy),
                                                                           default(PermissionType))
                                                             .OfType<IItem>()
                                                             .FirstOrDefault();

            if (!Uri.TryCreate(masterConnection?.GetAttributeValue<string>("AT_ID"), UriKind.Absolute, out var uri))
            {
                LogError(Resources.Log_DistributionMissingConnection);
                return false;
            }
            LogInformation(Resources.Log_DistributionStartingExportFromPrimary, uri);

            var importResult = GetExportResultFromMaster(uri, masterConnection, out var success);
            if (!success || importResult == null)
            {
                LogError(Resources.Log_DistributionExportFromPrimaryNotSuccessful);
                return false;
            }

            LogInformation(Resources.Log_DistributionPreparingData);

            var path = Path.GetTempFileName();
            File.Move(path, path + ".symx");
            path += ".symx";
            try
            {
                File.WriteAllBytes(path, importResult);

                var method = ContextToken.Context.Method;
                var allEntityPredicates = method.DiagramTypes.Select(t => t.Key)
                                                             .Concat(method.DynamicAttributeItemTypes.Select(t => t.Key))
                                                             .Concat(method.FileTypes.Select(t => t.Key))
                                                             .Concat(method.FontTypes.Select(t => t.Key))
                                                             .Concat(method.ItemTypes.Select(t => t.Key))
                                                             .Concat(method.LaneTypes.Select(t => t.Key))
                                                             .Concat(method.ShapeTypes.Select(t => t.Key))
                                                             .Concat(method.UserGroupTypes.Select(t => t.Key))
                                                             .Concat(method.UserTypes.Select(t => t.Key));

                Dictionary<string, IEntity> previousEntitiesFromMaster = StorageFindEntitiesUtility.FindEntities(Storage,
                                                                                                                 StorageUtility.YieldThis(new OrderByAttribute("application/x-attribute.connection-master-entity", true, AttributeDataType.SingleLineText, true)),
                                                                                                                 -1,
                                                                                                                 Enumerable.Empty<Type>(),
                                                                                                                 allEntityPredicates,
                                                                                                                 new ViewAttributeFilter("application/x-attribute.connection-master-entity", masterConnection.OriginKey, ViewAttributeFilter.ViewAttributeFilterOperator.Equals),
                                                                                                                 CultureInfo.InvariantCulture,
                                                                                                                 null,
                                                                                                                 null,
                                                                                                                 null,
                                                                                                                 default(LastVersionStrategy),
                                                                                                                 default(PermissionType))
                                                                                                   .ToDictionary(e => e.OriginKey);

                var releaseCycleBehavior = ContextToken.Context.Behaviours.ReleaseBehaviour;

                var dbImporter = PluginManager.GetInstance().Plugins[nameof(DatabaseStorageImporter)].GetInstance() as DatabaseStorageImporter;
                var importerSettings = CreateImporterSettings(dbImporter, path);

                dbImporter.OnBeforeCopyEntity = (IEntity entity) =>
                {
                    // The primary's facet configuration items are not copied: the secondary has its own.
                    if (entity.Type == "OTX_CONFIGURATION_FACET")
                    {
                        return null;
                    }
                    if (IsDistributableEntity(ContextToken, entity))
                    {
                        HandleUserGroup(entity, previousEntitiesFromMaster);

                        entity.SetAttributeValue("application/x-attribute.readonly-context", ReadOnlyContext.All);
                        entity.SetAttributeValue("application/x-attribute.connection-master-entity", masterConnection.OriginKey);

                        entity.SetAttributeValue("application/x-attribute.is-not-deletable", true);
                        if (entity.OriginKey != null)
                        {
                            previousEntitiesFromMaster.Remove(entity.OriginKey);
                        }
                    }
                    return entity;
                };

                LogInformation(Resources.Log_DistributionStartImport);
                var importSucceeded = (dbImporter as IImporter).Import(ContextToken, importerSettings, Storage, PluginOptions);
                if (!importSucceeded)
                {
                    LogError(Resources.Log_DistributionImportNotSuccessful);
                    return false;
                }

                LogInformation(Resources.Log_DistributionTakingOwnership);
                AddImportedEntities(dbImporter.ImportedEntities);

                foreach (IEntity entity in dbImporter.ImportedEntities)
                {
                    if (!IsDistributableEntity(ContextToken, entity))
                    {
                        ThawOldObjects(releaseCycleBehavior, entity);
                    }
                    if (entity.OriginKey != null)
                    {
                        previousEntitiesFromMaster.Remove(entity.OriginKey);
                    }
                }

                using (var transaction = new TransactionScope(Storage))
                {
                    foreach (var ent in previousEntitiesFromMaster)
                    {
                        var entity = ent.Value;
                        if (entity == null)
                        {
                            LogWarning($"{nameof(DistributionImporter)}: Entity with origin key {ent.Key} was null.");
                            continue;
                        }

                        try
                        {
                            // Delete shapes, that don't have counterpart in source model
                            // Delete arcs, that don't have counterpart in source model
                            if ((entity is IShape shape && !shape.Diagram.In(previousEntitiesFromMaster.Values)) ||
                                (entity is IItem item && item.Kind == ItemKind.CXN &&
                                 !(item.GetSourceItems().All(i => i.In(previousEntitiesFromMaster.Values)) &&
                                   item.GetTargetItems().All(i => i.In(previousEntitiesFromMaster.Values)))))
                            {
                                Storage.Delete(entity.PrimaryKey);
                            }
                            else
                            {
                                ThawOldObjects(releaseCycleBehavior, entity);
                            }
                        }
                        catch (Exception ex)
                        {
                            LoggingUtility.LogException(ex, exceptionInfo: $"{nameof(DistributionImporter)}: Clean up: Error while processing entity {entity?.Type} with origin key {entity?.OriginKey}.");
                        }
                    }
                    transaction.Commit();
                }

                LogInformation(Resources.Log_DistributionImportFinished);
            }
            catch (Exception ex)
            {
                LoggingUtility.LogException(ex, exceptionInfo: $"{nameof(DistributionImporter)}: Error while processing.");
                return false;
            }
            finally
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }

            return true;
        }

        private string GetAutomationKeysFromSetting()
        {
            var builder = new SettingsBuilder();
            builder.FromXml(Settings);
            return builder.ToSettingCollection().GetSetting(SettingNames.SETTING_AUTOMATION_KEYS)?.Value;
        }

        private string GetMasterTokenFromSetting()
        {
            var builder = new SettingsBuilder();
            builder.FromXml(Settings);
            return builder.ToSettingCollection().GetSetting(SettingNames.MASTER_TOKEN_SETTING)?.Value;
        }

        private Tasks CreateExportTask()
        {
            var tasks = new Tasks();

            var selection = new Selection();
            selection.Items.Add(new Selection.SelectionItem { Content = "RootItems", SelectionMode = "Special" });

            var plugins = tasks.Plugins;
            plugins.Add(new Exporter
            {
                Name = "DatabaseStorageExporter",
                Settings = new[]
                {
                    new KeyValuePluginSetting
                    {
                        Name = "release-filter",
                        Value = true.ToString()
                    },
                    new KeyValuePluginSetting
                    {
                        Name = "itemkind-filter",
                        Value = string.Format("{0} {1} {2} {3}", ItemKind.CXN, ItemKind.VersionContainer, ItemKind.OBJ, ItemKind.ElementContainer)
                    },
                    new KeyValuePluginSetting
                    {
                        Name = "entitytype-whitelist",
                        Value = "OTX_SYSTASK_RELEASE OTX_TAG"
                    },
                    new KeyValuePluginSetting
                    {
                        Name = SettingNames.SETTING_AUTOMATION_KEYS,
                        Value = GetAutomationKeysFromSetting(),
                    },
                },
                Selection = selection,
                FacetName = "Processes",
                FacetViewName = "TreeList",
            });

            return tasks;
        }

        private Uri WaitForDistributionFinished(HttpClient client, string connectionTargetToken, Uri location, int retryInterval, Uri exportResultUri)
        {
            var logHashSet = new HashSet<string>();
            while (exportResultUri == null)
            {
                exportResultUri = null;
                lock (_syncLock)
                {
                    try
                    {
                        var response = DistributionUtils.Get(client, location, connectionTargetToken);

                        if (response.StatusCode == HttpStatusCode.Accepted)
                        {
                            string result = response.Content.ReadAsStringAsync().Result;
                            DistributionUtils.HandleStatusResult(logHashSet, result, (x) => LogInformation(x));
                        }
                        else
                        {
                            if (response.StatusCode == HttpStatusCode.Found)
                            {
                                string result = response.Content.ReadAsStringAsync().Result;
                                DistributionUtils.HandleStatusResult(logHashSet, result, (x) => LogInformation(x));

                                exportResultUri = response.Headers.Location;
                            }
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        LoggingUtility.LogException(ex);
                    }
                }
                Task.Delay(retryInterval).Wait();
            }

            return exportResultUri;
        }
    }
}
