/*
 * Reorganises document templates: every template container that can be opened with OpenElement
 * permission is resolved against the items it targets, and each target is deleted, shown or hidden
 * through AT_STATE_1 according to its release state. Every container that has at least one target
 * is deleted after its targets are handled, while containers with no targets are left as they are.
 * Each AT_STATE_1 write sits between SetForceValidation and ResetForceValidation, which switch the
 * ApplicationLayerStorage's force validation off for that single write and restore it afterwards.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using System;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    internal class SetHideShowForDocumentTemplates : CustomOperationBase
    {
        private readonly IContext _context;
        public SetHideShowForDocumentTemplates(IContext context, OperationSetting settings)
        {
            _context = context;
        }

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            var templateContainerInstances = storage.FindEntities<IItem>(
                permissionType: PermissionType.OpenElement,
                typeStringFilter: new[] { "OTX_DOC_TEMPLATE_CONTAINER" });

            ReleaseCycleBehaviourBase releaseBehaviour = _context.Behaviours.ReleaseBehaviour;
            ApplicationLayerStorage als = storage as ApplicationLayerStorage;


            foreach (IItem templateContainer in templateContainerInstances)
            {
                // With several targets, only released targets survive and are shown. Every other
                // target is removed along with its shapes and connected items.
                if (templateContainer.GetConnectedTargetItems().Count() > 1)
                {
                    foreach (IItem templateInstance in templateContainer.GetConnectedTargetItems())
                    {
                        if (!releaseBehaviour.IsInStateReleased(templateInstance))
                        {
                            DeleteItem(templateInstance);
                        }
                        else
                        {
                            // The returned flag must be passed to ResetForceValidation right after
                            // the write, so validation is switched back on only if it was on
                            // before.
                            var forceValidation = SetForceValidation(als);
                            templateInstance.SetAttributeValue(
                                "AT_STATE_1", CultureInfo.InvariantCulture, "AVTX_SHOW");
                            ResetForceValidation(als, forceValidation);
                        }
                    }
                    // The container goes only after all of its targets have been handled.
                    templateContainer.Storage.Delete(templateContainer.YieldThis());
                }
                else if (templateContainer.GetConnectedTargetItems().Count() == 1)
                {
                    // With a single target, an expired target is deleted together with its whole
                    // target subtree. A target that is not in process is shown, and one in process
                    // is hidden. Example: one in-process template gets AVTX_HIDE and loses its
                    // container.
                    IItem templateInstance = templateContainer.GetConnectedTargetItems().First();
                    if (releaseBehaviour.IsInStateExpired(templateInstance))
                    {
                        List<IItem> listToDelete = new List<IItem>();
                        // The list starts empty and GetAllChildItems fills it. The target itself
                        // is not in the list and is removed afterwards by DeleteItem.
                        listToDelete = GetAllChildItems(listToDelete, _context, templateInstance);
                        templateInstance.Storage.Delete(listToDelete);
                        DeleteItem(templateInstance);
                    }
                    else if (!releaseBehaviour.IsInStateInProcess(templateInstance))
                    {
                        var forceValidation = SetForceValidation(als);
                        templateInstance.SetAttributeValue(
                            "AT_STATE_1", CultureInfo.InvariantCulture, "AVTX_SHOW");
                        ResetForceValidation(als, forceValidation);
                    }
                    else
                    {
                        var forceValidation = SetForceValidation(als);
                        templateInstance.SetAttributeValue(
                            "AT_STATE_1", CultureInfo.InvariantCulture, "AVTX_HIDE");
                        ResetForceValidation(als, forceValidation);
                    }
                    templateContainer.Storage.Delete(templateContainer.YieldThis());
                }

            }

            return true;
        }

        /// <summary>
        /// Walks GetTargetItems depth first and appends each reached item to the same list it
        /// returns. Example: item A targets B, and B targets C, which gives [B, C]. A leaf item
        /// returns the list unchanged.
        /// </summary>
        private List<IItem> GetAllChildItems(List<IItem> listToDelete, IContext context, IItem item)
        {
            IEnumerable<IItem> connectedTmplItms = item.GetTargetItems();

            if (!connectedTmplItms.Any())
            {
                return listToDelete;
            }

            foreach (var connectedTmplItm in connectedTmplItms)
            {
                listToDelete.Add(connectedTmplItm);
                listToDelete = GetAllChildItems(listToDelete, context, connectedTmplItm);
            }

            return listToDelete;
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gathers the item, its shapes, its source items and its target items into one set, so an
        /// entity reached in two ways is passed only once to the single Delete call.
        /// </summary>
        private void DeleteItem(IItem item)
        {
            HashSet<IEntity> entitiesToDelete = new HashSet<IEntity>();

            entitiesToDelete.UnionWith(item.GetShapes());
            entitiesToDelete.UnionWith(item.GetSourceItems());
            entitiesToDelete.UnionWith(item.GetTargetItems());
            entitiesToDelete.Add(item);

            item.Storage.Delete(entitiesToDelete);
        }

        /// <summary>
        /// Returns the flag as it was and turns force validation off only when it was on.
        /// </summary>
        private bool SetForceValidation(ApplicationLayerStorage applicationLayerStorage)
        {
            var forceValidation = applicationLayerStorage.ForceValidation;
            if (forceValidation)
            {
                applicationLayerStorage.DisableForceValidation();
            }

            return forceValidation;
        }

        /// <summary>
        /// Re-enables force validation only for the value that SetForceValidation returned as true,
        /// so a storage that had it off stays off.
        /// </summary>
        private void ResetForceValidation(ApplicationLayerStorage applicationLayerStorage, bool currentForceValidation)
        {
            if (currentForceValidation)
            {
                applicationLayerStorage.EnableForceValidation();
            }
        }
    }
}
