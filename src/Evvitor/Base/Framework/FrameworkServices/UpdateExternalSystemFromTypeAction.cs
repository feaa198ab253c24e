/*
 * Lets a user reset a custom external system item so that its links-valued attributes match the
 * defaults defined on its item type, and then pushes the item to the external system. CanExecute
 * and Execute both work on the set from GetRelevantAttributeTypeRefs. CanExecute recommends the
 * action for qualifying item types when at least one of these attributes differs from its default.
 * Execute writes every default inside a transaction, commits, and then calls
 * ExternalSystemUtility.UpdateExternalSystem.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices
{
    internal class UpdateExternalSystemFromTypeAction : IViewContentAction
    {
        /// <summary>
        /// Each tuple holds the ref, its generator cast to DefaultValueGenerator and the attribute
        /// type found by the ref's key. A generator of another kind becomes null, and that ref is
        /// dropped along with refs whose data type is not LinksValue.
        /// </summary>
        private static IEnumerable<(AttributeTypeRef, DefaultValueGenerator, IAttributeType)> GetRelevantAttributeTypeRefs(IItemType itemType)
        {
            return itemType.AttributeTypeRefs
                .Select(r => (Value: r.Value, ValueGenerator: r.Value.ValueGenerator as DefaultValueGenerator, AttributeType: itemType.AttributeTypes.GetValue(r.Key)))
                .Where(r => r.ValueGenerator != null && r.AttributeType.DataType == AttributeDataType.LinksValue);
        }

        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            var proxy = selection.GetAllSelectedProxys().FirstOrDefault();
            if (proxy == null)
            {
                return new OperationDataResult<bool>(false, OperationResultType.Error, "No proxy selected");
            }

            var itemType = proxy.PrimaryEntityType as IItemType;
            if (itemType == null)
            {
                return new OperationDataResult<bool>(false, OperationResultType.Error, "No item type found");
            }
            // Both tests must pass: the key must start with OTX_CUSTOM_EXTERNAL_SYSTEM_
            // (case-insensitive, for example OTX_CUSTOM_EXTERNAL_SYSTEM_X), and the inheritance
            // hierarchy must list OTX_EXTERNAL_SYSTEM. Otherwise the result is plain false with no
            // message.
            if (!itemType.Key.StartsWith("OTX_CUSTOM_EXTERNAL_SYSTEM_", StringComparison.OrdinalIgnoreCase) || !itemType.InheritanceHierarchy.Contains("OTX_EXTERNAL_SYSTEM", StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }

            var storage = selection.Token.Context.Storage;
            foreach (var (value, valueGenerator, attributeType) in GetRelevantAttributeTypeRefs(itemType))
            {
                var oldValueJToken = proxy.GetAttributeValue(attributeType);
                // The default is converted with the invariant culture into storage form, so it can
                // be compared with the stored token.
                var newValueJToken = AttributeProxy.ConvertToStorageValue(attributeType.DataType, attributeType, CultureInfo.InvariantCulture, storage, valueGenerator.Value, null, null);
                var valueEquals = StorageUtility.ValueEquals(attributeType.DataType, oldValueJToken, newValueJToken);
                // Anything but true counts as a difference. The first difference returns
                // Recommended without checking the remaining attributes.
                if (valueEquals != true)
                {
                    return new OperationDataResult<bool>(true, OperationResultType.Recommended, "The external system differs from its type.");
                }
            }
            // If no relevant attribute exists, or none differs, the action is not offered.
            return false;
        }

        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            var proxy = selection.GetAllSelectedProxys().FirstOrDefault();
            if (proxy == null)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, "No proxy selected");
            }

            var itemType = proxy.PrimaryEntityType as IItemType;
            if (itemType == null)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, "No item type found");
            }
            using (var transaction = new TransactionScope(selection.Token.Context.Storage))
            {
                foreach (var (value, valueGenerator, attributeType) in GetRelevantAttributeTypeRefs(itemType))
                {
                    proxy.SetAttributeValue(value.Key, valueGenerator.Value);
                }
                // The defaults are committed before the external update, so they stay stored even
                // when the update fails and only a warning is returned.
                transaction.Commit();

                var context = selection.Token.Context;
                var entity = proxy.PrimaryEntity as IItem;
                var sysAdminContext = context as ISysAdminContext;
                // Both the context and the entity come from casts with as, so either one may reach
                // UpdateExternalSystem as null.
                var updated = ExternalSystemUtility.UpdateExternalSystem(sysAdminContext, entity);
                if (updated)
                {
                    return new OperationDataResult<ViewContentActionResult>(
                        new ViewContentActionResult(selection.YieldThis(), selection.YieldThis()),
                        OperationResultType.Success);
                }
                else
                {
                    return new OperationDataResult<ViewContentActionResult>(
                        new ViewContentActionResult(selection.YieldThis(), selection.YieldThis()),
                        OperationResultType.Warning,
                        "External system had been changed but the update was not communicated successfully (maybe the target url is empty)");
                }
            }
        }
    }
} //end namespace
