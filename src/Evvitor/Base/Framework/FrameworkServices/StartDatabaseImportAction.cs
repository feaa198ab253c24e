/*
 * Starts a plugin-driven import for a database item chosen in a dialog, using the entity currently
 * selected in the view. CanExecute requires a non-viewer role, a primary entity, a plugin
 * behaviour and storage metadata marked as created. Execute passes the entity to the plugin and
 * then starts the import, wrapping the import outcome as the action result.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage.StorageCreation;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices
{
    internal class StartDatabaseImportAction : IViewContentAction
    {
        #region Methods
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            // Viewer has no rights
            if (selection == null || selection.Token.Role == Role.Viewer)
                return false;

            IEntity entity = selection.FacetView.DataSource.GetProxy(selection)?.PrimaryEntity;
            IContext context = selection.Token.Context;

            // The entity is cast to IItem, so an entity that is not an item is passed here as
            // null.
            var storageMetaData = StorageMetaData.Get(context, entity as IItem);

            if (context != null &&
                entity != null &&
                context.Behaviours.PluginBehaviour != null &&
                storageMetaData!= null &&
                storageMetaData.IsCreated)
            {
                return true;
            }

            return false;
        }

        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            var entity = selection.FacetView.DataSource.GetProxy(selection).PrimaryEntity;
            var proxy = dialogResult?.FirstOrDefault();

            var token = proxy?.Token;
            // The database proxy is resolved with the dialog's token and context key. The
            // configuration proxy below uses the main selection's token and key.
            var databaseRepresentingProxy = proxy?.FacetView.DataSource.GetProxy(token, proxy.ContextKey);
            var configurationProxy = selection?.FacetView.DataSource.GetProxy(selection.Token, selection.ContextKey); 

            if (databaseRepresentingProxy != null && databaseRepresentingProxy.Context.Behaviours.PluginBehaviour != null)
            {
                var tokenContext = selection.Token;

                // The selection is handed to the plugin before StartImport is called.
                databaseRepresentingProxy.Context.Behaviours.PluginBehaviour.SetSelection(databaseRepresentingProxy, entity);

                var importResults = databaseRepresentingProxy.Context.Behaviours.PluginBehaviour.StartImport(token, tokenContext,
                    databaseRepresentingProxy, configurationProxy);

                // The type and message of the import result are passed through unchanged; only its
                // data is wrapped.
                return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(
                    importResults.Data), importResults.Type, importResults.Message);
            }

            // With no dialog selection or no plugin behaviour, an error result without data is
            // returned.
            return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error);
        }
        #endregion
    }
}
