/*
 * Imports a file storage into the plugin's storage. DoImport reads the import path from the
 * settings. It opens the file storage inside a thread that has fixed user and context services
 * registered. It then copies the entities with StorageCopyUtility.Import, passing
 * OnBeforeCopyEntity through so each entity can be altered before it is copied. The imported
 * entities are recorded, and once the path check has passed the file storage is disposed on every
 * path.
 */
using System;
using System.Collections.Generic;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using static Evvitor.Base.Resources;

namespace Evvitor.Plugin.GarleTo.StorageExporterImporter;

[DiscoverablePlugin("DatabaseStorageImporter")]
[LocalizedDisplayName("de", "DatabaseStorageImporter")]
[LocalizedDisplayName("en", "DatabaseStorageImporter")]
[LocalizedDisplayName("es", "DatabaseStorageImporter")]
public sealed class DatabaseStorageImporter : SimpleImporter
{
    public override bool IsUpdateImportSupported => true;

    /// <summary>
    /// Optional hook handed to StorageCopyUtility.Import as beforeCopyEntity; a null value is
    /// passed on as is.
    /// </summary>
    public Func<IEntity, IEntity> OnBeforeCopyEntity { get; set; }

    public override string GetDefaultSettings()
    {
        SettingsBuilder builder = new SettingsBuilder();
        builder.CreateCommonImportSettings();
        return builder.ToXml("DatabaseStorageImporterSettings");
    }

    protected override bool DoImport()
    {
        var importStorage = null as IStorage;
        ContextToken = ContextToken.CreatePrivilegedContextToken(ContextToken);
        SettingsBuilder settingsBuilder = new SettingsBuilder();
        settingsBuilder.FromXml(Settings);
        var settingsCollection = settingsBuilder.ToSettingCollection();
        // With no file path there is nothing to open, so the import stops with a warning before
        // any storage is touched.
        var importFilePath = SettingType.DecodeFirstFilePath(settingsCollection.GetSetting(Utilities.Setting_ImportFilePath).Value);
        if (string.IsNullOrEmpty(importFilePath))
        {
            LogWarning(Error_NoImportFilePath);
            LogInformation(Info_ImportAborted);
            return false;
        }
        try
        {
            OperationDataResult<IEnumerable<IEntity>> operationDataResult = null;
            var serviceLocator = ServiceLocator.Current;
            // The user name and user entity are read on the calling thread and captured. The new
            // thread can then register a FixedUserService and FixedContextService that carry the
            // same user, context and role.
            var userService = serviceLocator.GetService<IUserService>();
            var currentUserName = userService?.CurrentUserName;
            var currentUserEntity = userService?.CurrentUserEntity;
            ThreadManager.RunInNewThread(() =>
            {
                ServiceLocator.Current.RegisterInstance<IUserService>(new FixedUserService(currentUserName, currentUserEntity));
                ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(ContextToken.Context, () => ContextToken.Role));
                try
                {
                    importStorage = PluginExtensions.CreateFileStorage(importFilePath, import: true);
                }
                catch (Exception ex)
                {
                    LogError(ex.Message);
                    // On failure the error is logged, and Close(false) is called on importStorage
                    // if it was set. It stays null when creation threw, so the copy step below is
                    // skipped.
                    importStorage.Try(delegate (IStorage s)
                    {
                        s.Close(false);
                    });
                }
            });
            if (importStorage != null)
            {
                operationDataResult = StorageCopyUtility.Import(Storage, importStorage, PluginOptions.EventLog, beforeCopyEntity: OnBeforeCopyEntity);
                AddImportedEntities(operationDataResult.Data);
            }

            // A null result, which occurs when the storage was never opened, counts as a failure
            // just like a result type other than Success.
            if (operationDataResult != null && operationDataResult.Type == OperationResultType.Success)
            {
                LogInformation(Info_ImportSuccess);
            }
            else
            {
                LogWarning(Info_ImportFailed, operationDataResult?.Message);
                return false;
            }
        }
        finally
        {
            importStorage?.Dispose();
        }
        // Reached only when the import succeeded; a failed import has already returned false.
        return true;
    }
}
