/*
 * Applies a change to an item's selection attribute as link changes in an external system: each
 * item dropped from the selection is unlinked and each newly selected item is linked, all inside
 * one storage transaction. The constructor keeps the storage collection context, which
 * OnValueChange uses to resolve the entity's storage context and to load the selected items by
 * origin key. The new value is returned only after every link and unlink has succeeded and the
 * transaction has been committed.
 */
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage.StorageCreation;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.RegularExpressions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class LinkedExternalSystemsChangingEventHandler : IAttributeChangingEventHandler
    {
        private readonly IStorageCollectionContext _context;

        public LinkedExternalSystemsChangingEventHandler(IContext context, AttributeChangingEventHandlerDefinition definition)
        {
            // The cast gives null for any other context type, so a wrong context fails here rather
            // than at the first value change.
            _context = context as IStorageCollectionContext;
            if (_context == null)
            {
                throw new ArgumentException("The context has to be an IStorageCollectionContext.");
            }
        }

        public object OnValueChange(IEntity entity, string type, CultureInfo culture, object oldValue, object inputValue, HashSet<IEntity> changedEntities = null)
        {
            if (!(entity is IItem item))
            {
                return null;
            }

            StorageMetaData metaData = StorageMetaData.Get(_context, item);
            // Items without storage metadata, or not yet created, take the input value unchanged
            // and trigger no linking.
            if (metaData?.IsCreated != true)
            {
                return inputValue;
            }

            var selectionContext = _context.GetStorageContext(entity);
            AttributeDataType attributeDataType = StorageUtility.GetAttributeDataType(entity.Storage, type);

            // For attributes that are not single or multi selections, the old value is returned,
            // so the change is refused.
            if (attributeDataType.In(AttributeDataType.SelectionValue, AttributeDataType.MultiSelectionValue) == false)
            {
                return oldValue;
            }

            using (var scope = new TransactionScope(metaData.Context.Storage))
            {
                // A single id is wrapped as a one-element sequence so both shapes compare alike;
                // with old {"a","b"} and new {"b","c"}, "a" is unlinked and "c" is linked.
                var oldIds = (oldValue as string[]) ?? StorageUtility.YieldThis(oldValue as string);
                var newIds = (inputValue as string[]) ?? StorageUtility.YieldThis(inputValue as string);

                var removedHasSucceeded = true;
                var addedHasSucceeded = true;

                foreach (var removedId in oldIds.Where(id => !newIds.Contains(id)))
                {
                    var removedItem = StorageUtility.LoadByOriginKey<IItem>(_context.BaseContext.Storage, removedId);
                    // Ids that load no item are skipped and do not count as failures.
                    if (removedItem != null)
                    {
                        bool removedSucceeded = ExternalSystemUtility.Unlink(selectionContext, removedItem);
                        if (!removedSucceeded)
                        {
                            removedHasSucceeded = removedSucceeded;
                        }
                    }
                }

                foreach (var addedId in newIds.Where(id => !oldIds.Contains(id)))
                {
                    var addedItem = StorageUtility.LoadByOriginKey<IItem>(_context.BaseContext.Storage, addedId);
                    if (addedItem != null)
                    {
                        bool addedSucceeded = ExternalSystemUtility.Link(selectionContext, addedItem);
                        if (!addedSucceeded)
                        {
                            addedHasSucceeded = addedSucceeded;
                        }

                    }
                }

                // Any failed link or unlink throws before Commit, leaving the scope uncommitted
                // when it is disposed.
                if (!(removedHasSucceeded && addedHasSucceeded))
                {
                    throw new InvalidOperationException();
                }

                scope.Commit();
            }

            return inputValue;
        }
    }
}
