/*
 * Converts application system containers and their versions to ArchiMate-style element types
 * according to the versions' stereotype, then renames the element-type value SubSystem to System.
 * Run calls RunConvert for system containers. RunConvert skips any container whose own shapes or
 * version shapes fail the IsShapeToSkip check, and hands the rest to ConvertFromStereoType when
 * One accepts their distinct stereotype list. ConvertFromStereoType looks the stereotype up in the
 * mapping held by the instance and retypes the container, the versions and their diagrams. The
 * attribute rename afterwards runs over items and diagrams no matter how many containers were
 * converted.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class ConvertSystemsToArchimate : CustomStorageOperationBase
    {
        /// <summary>
        /// Maps a version's current stereotype key to the target container type, version type,
        /// diagram type and new stereotype value, in that order; the keys are matched
        /// case-sensitively exactly as written.
        /// </summary>
        private readonly Dictionary<string, (string, string, string, string)> _stereotypeToNewTypeForSystems;

        public ConvertSystemsToArchimate()
        {
            _stereotypeToNewTypeForSystems = new Dictionary<string, (string, string, string, string)>
            {
                ["62c04dc4-c0c7-4310-aa69-d0dfc7e668dc"] = ("OTX_SYSTEM_SOFTWARE_CONTAINER", "OTX_SYSTEM_SOFTWARE", "MTX_SYSTEM_SOFTWARE", "9593480B-0958-4D49-8D69-F4A4FB704C2A"), // Anwendung
                ["1841e158-0089-40dd-b386-2d3c12883074"] = ("OTX_SYSTEM_SOFTWARE_CONTAINER", "OTX_SYSTEM_SOFTWARE", "MTX_SYSTEM_SOFTWARE", "D7E6411A-53C8-4D85-B181-B70A4F1074B9"), // Datenbank
                ["4e3791eb-dfcc-4a94-a9f7-46a92cbd2406"] = ("OTX_APPLICATION_INTERFACE_CONTAINER", "OTX_APPLICATION_INTERFACE", "MTX_APPLICATION_INTERFACE", "702C157D-A4EB-4BC7-8920-92474DB05CCF"), // Schnittstelle
                ["cac75948-cacd-4b66-ae5c-c87d8ad07678"] = ("OTX_NODE_DEVICE_CONTAINER", "OTX_NODE_DEVICE", "MTX_NODE_DEVICE", "c5f18c1e-f275-4345-a5c5-66d1050a1333"), // Server
                ["f8dfab8a-ece0-4619-8276-e2fefb6f237f"] = ("OTX_NODE_DEVICE_CONTAINER", "OTX_NODE_DEVICE", "MTX_NODE_DEVICE", "d2761d5a-588c-40ca-a80d-45c0e6670591"), // Server-Farm
                ["4c0747d4-c655-4ad4-92c2-4d7ba1fd9168"] = ("OTX_NODE_DEVICE_CONTAINER", "OTX_NODE_DEVICE", "MTX_NODE_DEVICE", "c5f18c1e-f275-4345-a5c5-66d1050a1333"), // Standard-Desktop
                ["cac3b2fa-98a0-44ea-8ec0-55ece17eacda"] = ("OTX_NODE_DEVICE_CONTAINER", "OTX_NODE_DEVICE", "MTX_NODE_DEVICE", "c5f18c1e-f275-4345-a5c5-66d1050a1333"), // Standard-Notebook
                ["0013bda9-e291-48ba-a29b-8b4a8d3e8795"] = ("OTX_APPLICATION_INTERFACE_CONTAINER", "OTX_APPLICATION_INTERFACE", "MTX_APPLICATION_INTERFACE", "8C7C737C-975A-4198-BDA6-710191764CD4"), // Web-Schnittstelle
                ["71c9bdcb-c04d-4a4a-aa92-25e3e98e4bc5"] = ("OTX_SCRN_CONTAINER", "OT_SCRN", "MTX_SCRN", "62CF3F8E-0969-4A69-99F5-D2B86572A72C"), // Mobile-App
                ["091e07e0-52f5-45fd-9c3c-01ec38636628"] = ("OTX_TECHNOLOGY_SERVICE_CONTAINER", "OTX_TECHNOLOGY_SERVICE", "MTX_TECHNOLOGY_SERVICE", "288F5A41-3059-4E9E-8326-F4E4334694D4"), // System Software Service
                ["c9adbdaf-4fd1-47f6-b378-c720a2ffc592"] = ("OTX_SYSTEM_SOFTWARE_CONTAINER", "OTX_SYSTEM_SOFTWARE", "MTX_SYSTEM_SOFTWARE", "2B1B4632-8709-41BB-A585-6EF6430FEB51"), // Bibliothek
            };
        }

        /// <summary>
        /// Does nothing when the stereotype is not a mapping key. The field's unnamed tuple is
        /// bound to this named-tuple parameter by position, so each mapping entry must keep the
        /// order container, version, diagram, stereotype. Example: the key
        /// cac75948-cacd-4b66-ae5c-c87d8ad07678 sets the container to OTX_NODE_DEVICE_CONTAINER,
        /// each version to OTX_NODE_DEVICE with that entry's fourth value as its new stereotype,
        /// and the versions' diagrams to MTX_NODE_DEVICE.
        /// </summary>
        private static void ConvertFromStereoType(IItem container, List<IItem> versions, string stereotype, Dictionary<string, (string containerType, string versionType, string methodType, string stereoType)> stereotypeMapping)
        {
            if (stereotypeMapping.TryGetValue(stereotype, out var toType))
            {
                container.Type = toType.containerType;

                foreach (IItem version in versions)
                {
                    version.Type = toType.versionType;
                    version.SetAttributeValue("ATX_STEREO_TYPE", toType.stereoType);

                    // Association and release-cycle diagrams keep their type; only the other
                    // linked diagrams of each version take the diagram type.
                    foreach (IDiagram diagram in version.GetLinkedDiagrams().ExcludeAssociationDiagrams().ExcludeReleaseCycleDiagrams())
                    {
                        diagram.Type = toType.methodType;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true for a shape that blocks the conversion of its whole container; RunConvert
        /// converts a container only when none of its own shapes or its versions' shapes return
        /// true here.
        /// </summary>
        private static bool IsShapeToSkip(IShape s)
        {
            // Шейпы зданий остаются без изменений.
            if (s.IsStructureBuilding())
                return false;

            // Если шейп не является ассоциационным, скипается.
            if (!s.Diagram.IsAssociationDiagram())
                return true;

            // Если из ассоциационной диаграммы невозможно получить сущность, скипается.
            if (!s.Diagram.TryGetEntityFromAssociationDiagram(out var entity))
                return true;

            // Если тип сущности ассоциационной диаграммы не из списка, скипается.
            if (!entity.Type.In(
                    "OT_APPL_SYS", 
                    "OTX_SYSTEM_SOFTWARE", 
                    "OTX_APPLICATION_INTERFACE", 
                    "OTX_NODE_DEVICE", 
                    "OT_SCRN", 
                    "OTX_TECHNOLOGY_SERVICE", 
                    "OTX_SYSTEM_SOFTWARE"))
                return true;

            return false;
        }

        private static void RunConvert(IStorage storage, string containerType, string versionType, Dictionary<string, (string containerType, string versionType, string methodType, string stereoType)> stereotypeMapping)
        {
            IEnumerable<IItem> containers = storage.FindEntities<IItem>(ItemKind.ElementContainer.YieldThis(), containerType.YieldThis(), null, null, null, null, PermissionType.None);

            foreach (IItem container in containers.ToList()) // ToList для множественных итераций
            {
                IEnumerable<IShape> allShapes = container.GetShapes();
                // Versions are the items of versionType reached from the container through
                // CTX_CONTAINS connections.
                List<IItem> versions = container.GetConnectedTargetItems(versionType, "CTX_CONTAINS").ToList();

                // A null version or any blocking shape leaves the container and all its versions
                // untouched.
                if (allShapes.Any(IsShapeToSkip) ||
                    versions.Any(v => v == null || v.GetShapes().Any(IsShapeToSkip)))
                    continue;

                // все anwendungen имеют один и тот же stereoTypeGuid, поэтому, если хоть одна вообще есть, снаружи дальше потом идет обработка
                var stereoTypeGuids = new List<string>();
                foreach (var item in versions)
                {
                    stereoTypeGuids.Add(item.GetAttributeValue<string>("ATX_STEREO_TYPE"));
                }
                // не должно быть вариантов когда разные stereoTypeGuids, но на всякий случай
                stereoTypeGuids = stereoTypeGuids.Distinct().ToList();

                // Converts only when One accepts the distinct stereotype list, for example when
                // all versions carry the same value. A null value is passed as an empty string
                // because a null key makes the dictionary lookup throw, and the empty string is
                // not a mapping key.
                if (stereoTypeGuids.One())
                {
                    // Для тиражирования на версии объекта привносим информацию о выбранном пользователем типе.
                    ConvertFromStereoType(container, versions, stereoTypeGuids.Single() ?? string.Empty, stereotypeMapping);
                }
            }
        }

        /// <summary>
        /// Only containers of type OTX_APPL_SYS_CONTAINER with OT_APPL_SYS versions are converted
        /// here.
        /// </summary>
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            // Преобразовывает системы.
            RunConvert(
                storage,
                "OTX_APPL_SYS_CONTAINER",
                "OT_APPL_SYS",
                _stereotypeToNewTypeForSystems);

            // Получение всех элементов и диаграмм с атрибутом ATX_VALID_FOR_ELEMENT_TYPE.
            var entities1 = storage.FindEntities(
                new OrderByAttribute("ATX_VALID_FOR_ELEMENT_TYPE", true, AttributeDataType.Unknown).YieldThis(),
                -1,
                new[] { typeof(IItem), typeof(IDiagram) },
                null,
                new ViewAttributeFilter("ATX_VALID_FOR_ELEMENT_TYPE", string.Empty, ViewAttributeFilter.ViewAttributeFilterOperator.Contains),
                null,
                null,
                null,
                null,
                LastVersionStrategy.DetectFromRole,
                PermissionType.None)
                .ToList();

            // Изменение значения атрибута с SubSystem на System.
            foreach (var entity in entities1)
            {
                var validForElementTypeAttr = entity.GetAttribute("ATX_VALID_FOR_ELEMENT_TYPE", CultureInfo.InvariantCulture);
                // Only a string value equal to SubSystem in exact case is replaced. Non-string
                // values and other spellings stay as they are, so a second run changes nothing
                // more.
                if (validForElementTypeAttr != null && "SubSystem" == validForElementTypeAttr.Value as string)
                {
                    validForElementTypeAttr.Value = "System";
                }
            }

            // Returns true unconditionally, even when no container or attribute was changed.
            return true;
        }
    }
}
