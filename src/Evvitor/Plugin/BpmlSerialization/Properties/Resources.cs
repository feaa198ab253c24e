using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

namespace Evvitor.Plugin.BpmlSerialization.Properties
{
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [DebuggerNonUserCode]
    internal class Resources
    {
        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        internal Resources()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (Resources.resourceMan == null)
                {
                    Resources.resourceMan = new ResourceManager("Evvitor.Plugin.BpmlSerialization.Properties.Resources", typeof(Resources).Assembly);
                }
                return Resources.resourceMan;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get
            {
                return Resources.resourceCulture;
            }
            set
            {
                Resources.resourceCulture = value;
            }
        }

        internal static string AdvancedSettingsCaption
        {
            get
            {
                return Resources.ResourceManager.GetString("AdvancedSettingsCaption", Resources.resourceCulture);
            }
        }

        internal static string Error_ExportError
        {
            get
            {
                return Resources.ResourceManager.GetString("Error_ExportError", Resources.resourceCulture);
            }
        }

        internal static string Error_MissingRequiredSetting
        {
            get
            {
                return Resources.ResourceManager.GetString("Error_MissingRequiredSetting", Resources.resourceCulture);
            }
        }

        internal static string Error_UnableToDetermineMatchingEdgeShape_0_FromEdgeInformation
        {
            get
            {
                return Resources.ResourceManager.GetString("Error_UnableToDetermineMatchingEdgeShape_0_FromEdgeInformation", Resources.resourceCulture);
            }
        }

        internal static string Error_UnableToDetermineNonStructureBuildingSourceShapeForEdgeShape_0
        {
            get
            {
                return Resources.ResourceManager.GetString("Error_UnableToDetermineNonStructureBuildingSourceShapeForEdgeShape_0", Resources.resourceCulture);
            }
        }

        internal static string Error_UnableToDetermineNonStructureBuildingTargetShapeForEdgeShape_0
        {
            get
            {
                return Resources.ResourceManager.GetString("Error_UnableToDetermineNonStructureBuildingTargetShapeForEdgeShape_0", Resources.resourceCulture);
            }
        }

        internal static string Error_UnableToDetermineSourceShapeForEdgeShape_0
        {
            get
            {
                return Resources.ResourceManager.GetString("Error_UnableToDetermineSourceShapeForEdgeShape_0", Resources.resourceCulture);
            }
        }

        internal static string Error_UnableToDetermineStructureBuildingSourceShapeForEdgeShape_0
        {
            get
            {
                return Resources.ResourceManager.GetString("Error_UnableToDetermineStructureBuildingSourceShapeForEdgeShape_0", Resources.resourceCulture);
            }
        }

        internal static string Error_UnableToDetermineStructureBuildingTargetShapeForEdgeShape_0
        {
            get
            {
                return Resources.ResourceManager.GetString("Error_UnableToDetermineStructureBuildingTargetShapeForEdgeShape_0", Resources.resourceCulture);
            }
        }

        internal static string Error_UnableToDetermineTargetShapeForEdgeShape_0
        {
            get
            {
                return Resources.ResourceManager.GetString("Error_UnableToDetermineTargetShapeForEdgeShape_0", Resources.resourceCulture);
            }
        }

        internal static string Error_UnableToDetermineUnderlayingItemForEdgeShape_0
        {
            get
            {
                return Resources.ResourceManager.GetString("Error_UnableToDetermineUnderlayingItemForEdgeShape_0", Resources.resourceCulture);
            }
        }

        internal static string Error_UnderlayingItemForEdgeShape_0_IsNoConnection
        {
            get
            {
                return Resources.ResourceManager.GetString("Error_UnderlayingItemForEdgeShape_0_IsNoConnection", Resources.resourceCulture);
            }
        }

        internal static string ExportEvvitorAttributesCaption
        {
            get
            {
                return Resources.ResourceManager.GetString("ExportEvvitorAttributesCaption", Resources.resourceCulture);
            }
        }

        internal static string Info_Exporting
        {
            get
            {
                return Resources.ResourceManager.GetString("Info_Exporting", Resources.resourceCulture);
            }
        }

        internal static string Info_ExportSuccess
        {
            get
            {
                return Resources.ResourceManager.GetString("Info_ExportSuccess", Resources.resourceCulture);
            }
        }

        internal static string Info_StartingExport
        {
            get
            {
                return Resources.ResourceManager.GetString("Info_StartingExport", Resources.resourceCulture);
            }
        }

        internal static string Settings_ExportTargetFileNameFormatDisplayName
        {
            get
            {
                return Resources.ResourceManager.GetString("Settings_ExportTargetFileNameFormatDisplayName", Resources.resourceCulture);
            }
        }

        internal static string Settings_ExportTargetFolderPathDescription
        {
            get
            {
                return Resources.ResourceManager.GetString("Settings_ExportTargetFolderPathDescription", Resources.resourceCulture);
            }
        }

        internal static string Settings_ExportTargetFolderPathDisplayName
        {
            get
            {
                return Resources.ResourceManager.GetString("Settings_ExportTargetFolderPathDisplayName", Resources.resourceCulture);
            }
        }

        internal static string Settings_GeneralCategoryPath
        {
            get
            {
                return Resources.ResourceManager.GetString("Settings_GeneralCategoryPath", Resources.resourceCulture);
            }
        }

        internal static string Settings_TransformationFileName
        {
            get
            {
                return Resources.ResourceManager.GetString("Settings_TransformationFileName", Resources.resourceCulture);
            }
        }

        internal static string Warning_BpmnShapeHasNoOriginEvvitorShapeRegistered
        {
            get
            {
                return Resources.ResourceManager.GetString("Warning_BpmnShapeHasNoOriginEvvitorShapeRegistered", Resources.resourceCulture);
            }
        }

        internal static string Warning_ExportErrors
        {
            get
            {
                return Resources.ResourceManager.GetString("Warning_ExportErrors", Resources.resourceCulture);
            }
        }

        internal static string Warning_MultipleUseOfProcessStepKey_0_ChangeExportBehaviour
        {
            get
            {
                return Resources.ResourceManager.GetString("Warning_MultipleUseOfProcessStepKey_0_ChangeExportBehaviour", Resources.resourceCulture);
            }
        }

        internal static string Warning_UnableToDetermine_0_NameDirectlyOrFromFallback
        {
            get
            {
                return Resources.ResourceManager.GetString("Warning_UnableToDetermine_0_NameDirectlyOrFromFallback", Resources.resourceCulture);
            }
        }

        internal static string Warning_UnableToDetermineLaneRelevantElementConnectionItemType
        {
            get
            {
                return Resources.ResourceManager.GetString("Warning_UnableToDetermineLaneRelevantElementConnectionItemType", Resources.resourceCulture);
            }
        }

        internal static string Warning_UnableToDetermineLaneRelevantElementContainerItemType
        {
            get
            {
                return Resources.ResourceManager.GetString("Warning_UnableToDetermineLaneRelevantElementContainerItemType", Resources.resourceCulture);
            }
        }

        internal static string Warning_UnableToDetermineReleaseBehaviour
        {
            get
            {
                return Resources.ResourceManager.GetString("Warning_UnableToDetermineReleaseBehaviour", Resources.resourceCulture);
            }
        }
    }
}
