/*
 * Holds constants and helpers shared by the storage exporter and importer plugins. These are
 * setting keys, file filters and cross-storage selection attribute values, plus extension methods
 * that add the required file path setting to a SettingsBuilder.
 * GetCrossStorageSelectionTypePriority turns the selection attribute values into ranks that can be
 * compared.
 */
using Evvitor.Base.Framework.Configuration;
using static Evvitor.Base.Resources;

namespace Evvitor.Plugin.GarleTo;

internal static class Utilities
{
    internal const string AttributeType_CrossStorageSelectionType = "application/application/x-attribute.cross-storage-selection-type";

    /// <summary>
    /// Built by joining the prefix constants: DIRECT + "hierarchy-down" gives
    /// "direct/hierarchy-down". Changing DIRECT or INDIRECT changes every value built from them.
    /// </summary>
    internal const string AttributeValue_DirectHierarchyDown = DIRECT + "hierarchy-down";

    internal const string AttributeValue_DirectHierarchyUp = DIRECT + "hierarchy-up";

    internal const string AttributeValue_DirectInterface = DIRECT + "interface";

    internal const string AttributeValue_DirectPrimary = DIRECT + "primary";

    internal const string AttributeValue_IndirectCorona = INDIRECT + "corona";

    internal const string AttributeValue_IndirectInterface = INDIRECT + "interface";

    internal const string AttributeValue_IndirectLinked = INDIRECT + "linked";

    internal const string DIRECT = "direct/";

    internal const string INDIRECT = "indirect/";

    /// <summary>
    /// File dialog filter in description|pattern form, limiting both file path settings to .symx
    /// files.
    /// </summary>
    private const string Setting_FileTypeExtension = "Symx|*.symx";

    internal const string Setting_ImportFilePath = "ImportFilePath";

    internal const string Setting_TargetFilePath = "TargetFilePath";

    internal const string Setting_XmlFileTypeExtension = "XML (*.xml)|*.xml";

    public static void CreateCommonExportSettings( this SettingsBuilder builder )
    {
        var setting = builder.AddNewSetting( Setting_TargetFilePath );
        // ForceDownload here and ForceUpload for import choose how the path setting is handled in
        // web use; the setting is required in both cases.
        setting.SetSettingType( SettingType.CreateFilePathType( false, null, Setting_FileTypeExtension, SettingType.WebHandlingType.ForceDownload ) );
        setting.CategoryPath = Settings_GeneralCategoryPath;
        setting.Description = Setting_TargetFilePathDescription;
        setting.DisplayName = Setting_TargetFilePathDisplayName;
        setting.IsRequired = true;
    }

    public static void CreateCommonImportSettings( this SettingsBuilder builder )
    {
        var setting = builder.AddNewSetting( Setting_ImportFilePath );
        setting.SetSettingType( SettingType.CreateFilePathType( false, null, Setting_FileTypeExtension, SettingType.WebHandlingType.ForceUpload ) );
        setting.CategoryPath = Settings_GeneralCategoryPath;
        setting.Description = Setting_ImportFilePathDescription;
        setting.DisplayName = Setting_ImportFilePathDisplayName;
        setting.IsRequired = true;
    }

    /// <summary>
    /// Ranks a cross-storage selection type, higher meaning stronger. Unknown values and null fall
    /// to 0.
    /// </summary>
    internal static int GetCrossStorageSelectionTypePriority( string crossStorageSelectionType )
    {
        // Every direct value ranks above every indirect one: "direct/primary" gives 7 and
        // "indirect/linked" gives 1. Matching is ordinal and case-sensitive, so "direct/Primary"
        // gives 0.
        switch (crossStorageSelectionType)
        {
            case AttributeValue_DirectPrimary:
                return 7;
            case AttributeValue_DirectHierarchyUp:
                return 6;
            case AttributeValue_DirectHierarchyDown:
                return 5;
            case AttributeValue_DirectInterface:
                return 4;
            case AttributeValue_IndirectInterface:
                return 3;
            case AttributeValue_IndirectCorona:
                return 2;
            case AttributeValue_IndirectLinked:
                return 1;
            default:
                return 0;
        }
    }
}
