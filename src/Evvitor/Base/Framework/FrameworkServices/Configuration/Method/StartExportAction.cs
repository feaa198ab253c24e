/*
 * Offers an export action for a facet view selection. CanExecute reports it as available when the
 * selection's data-source proxy has a primary entity and the token's context has a plugin
 * behaviour. Execute hands the export to that plugin behaviour. It resolves two proxies from the
 * source selection and takes the first dialog result as the target. It then marks the source
 * entity as selected on the target proxy and starts the export, wrapping the export's data, type
 * and message in a view-content result.
 */
using System.Linq;

using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Method {
    internal class StartExportAction : IViewContentAction {
        private IContextService _contextService;

        public StartExportAction() {
            _contextService = ServiceLocator.Current.GetService<IContextService>();
        }

        public OperationDataResult<bool> CanExecute(Rules.FacetViewSelection selection) {
            // The null-conditional only covers GetProxy returning null, while selection.FacetView
            // and its DataSource are dereferenced directly.
            var entity = (selection.FacetView.DataSource.GetProxy(selection))?.PrimaryEntity;
            var context = selection.Token.Context;
            return context != null && entity != null && context.Behaviours.PluginBehaviour != null;
        }

        public OperationDataResult<ViewContentActionResult> Execute(Rules.FacetViewSelection selection,
                                                                    System.Collections.Generic.IEnumerable<Rules.FacetViewSelection>
                                                                        dialogResult) {
            // A version key takes precedence over the context key, so a selection that points at a
            // specific version passes that version's proxy to the export.
            var entityKey = selection.VersionKey ?? selection.ContextKey;
            var primaryProxy = selection.FacetView.DataSource.GetProxy(selection.Token, entityKey);

            var entity = selection.FacetView.DataSource.GetProxy(selection).PrimaryEntity;

            // Only the first dialog result is used. An empty dialog result leaves userSelection
            // and proxy null, and the method falls through to the error result.
            var userSelection = dialogResult.FirstOrDefault();
            var proxy = userSelection?.FacetView.DataSource.GetProxy(userSelection.Token, userSelection.ContextKey);

            // The plugin behaviour is checked on the target proxy's context, not on the source
            // token's context that CanExecute checked.
            if (entity != null && proxy != null && proxy.Context.Behaviours.PluginBehaviour != null) {
                // SetSelection runs before StartExport so that the target proxy already carries
                // the source entity when the export begins.
                proxy.Context.Behaviours.PluginBehaviour.SetSelection(proxy, entity);
                var result = proxy.Context.Behaviours.PluginBehaviour.StartExport(userSelection.Token,
                    selection.Token, proxy, primaryProxy.YieldThis());

                return new OperationDataResult<ViewContentActionResult>(
                    new ViewContentActionResult(result.Data), result.Type, result.Message);
            }

            // Returned with no data when the entity, the target proxy or its plugin behaviour is
            // missing.
            return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error);
        }
    }
}
