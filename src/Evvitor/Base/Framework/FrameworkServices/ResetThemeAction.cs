/*
 * View action that clears every attribute whose key starts with "ATT_" on an item of the theme
 * item type, then recompiles the current context. The constructor captures the current context and
 * looks up the item type once. CanExecute checks the role and the item type, and Execute repeats
 * that check before writing inside a transaction.
 */
using System.Collections.Generic;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage.StorageCreation;
using System;
using System.ComponentModel.DataAnnotations;
using System.Dynamic;
using Evvitor.Base.Framework.BusinessObjects;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class ResetThemeAction : IViewContentAction 
    {
        private readonly IContext _context;
        private readonly IItemType _entityType;
        

        public ResetThemeAction()
        {
            _context = ServiceLocator.Current.GetService<IContextService>()?.Current;
            // If the method has no such item type, _entityType stays null and CanExecute always
            // returns false.
            if (_context.Method.ItemTypes.TryGetValue("OTX_SYSSETTING_THEME", out var itemType))
                _entityType = itemType;
        }

        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            // Viewer has no rights
            if (selection == null || selection.Token.Role == Role.Viewer)
                return false;

            IEntity entity = selection.FacetView.DataSource.GetProxy(selection)?.PrimaryEntity;
            // And only for this specific entity with following condition:
            return _entityType != null && entity != null && _context.Method.MethodEntryComparer.Equals(_entityType.Name,entity.Type);
        }

        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            // Re-checking here stops Execute from writing when it is called without a prior
            // successful CanExecute.
            if (!CanExecute(selection).Data) return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error);

            IEntity entity = selection.FacetView.DataSource.GetProxy(selection).PrimaryEntity;
            using (TransactionScope scope = new TransactionScope(entity.Storage))
            {
                foreach (var entityAttributeType in _entityType.AttributeTypes)
                {
                    // Only attributes with the ATT_ prefix, matched case-insensitively, are reset;
                    // the item's other attribute types are left untouched.
                    if (entityAttributeType.Key.StartsWith("ATT_", StringComparison.OrdinalIgnoreCase))
                        entity.SetAttributeValue(entityAttributeType.Key,null);

                }
                // Compile runs only after the transaction has been committed.
                scope.Commit();
            }
            _context.Compile();

            
            //Notify the facetView of the update..
            return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(null,selection.YieldThis()
            ), OperationResultType.Success);
        }
    }
}
