/*
 * Starts an import through the plugin behaviour of the context chosen in a dialog. CanExecute
 * checks the selection's own context, while Execute checks the first dialog result's context and
 * passes on the plugin's data, type and message.
 */
namespace Evvitor.Base.Framework.FrameworkServices
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Base.Framework.FrameworkServices.Configuration;
    using Base.Framework.FrameworkServices.Configuration.Method;
    using Base.Framework.FrameworkServices.Configuration.Rules;
    using Base.Framework.Services.ContextService;
    using Base.Framework.FrameworkServices.Utilities;
    using Base.Framework.BusinessObjects;

    internal class StartImportAction : IViewContentAction
    {
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            // A null selection is refused like a viewer.
            if (selection == null || selection.Token.Role == Role.Viewer)
            {
                return false;
            }

            // A missing context counts as having no plugin behaviour.
            if (selection.Token.Context?.Behaviours.PluginBehaviour is not null)
            {
                return true;
            }

            return false;

        }

        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            IEntity connector = selection.FacetView.DataSource.GetProxy(selection)?.PrimaryEntity;
            // An empty dialog result leaves proxy null, which leads to the error result.
            FacetViewSelection actionDef = dialogResult.FirstOrDefault();
            ContextToken token = actionDef?.Token;
            ProxyBase proxy = actionDef?.FacetView.DataSource.GetProxy(token, actionDef.ContextKey);
            // A version key, when set, takes precedence over the context key.
            ProxyBase currentproxy = selection?.FacetView.DataSource.GetProxy(selection.Token, selection.VersionKey ?? selection.ContextKey);
            if (proxy != null && proxy.Context.Behaviours.PluginBehaviour != null)
            {
                // The connector entity is passed to the plugin before StartImport is called.
                proxy.Context.Behaviours.PluginBehaviour.SetSelection(proxy, connector);
                var msg = proxy.Context.Behaviours.PluginBehaviour.StartImport(token, selection.Token, proxy, currentproxy);                
                return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(msg.Data), msg.Type, msg.Message);
            }

            // Without a plugin behaviour on the chosen context, an Error result with no data is
            // returned.
            return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error);
        }
    }
}
