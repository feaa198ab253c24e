/*
 * Fills a record's short description with an OpenAI-generated summary of its long description. The
 * private CanExecute overload runs every precondition and hands back the proxy, the target
 * property and the source text. The checks are: the service resolved, the caller not a viewer,
 * "service-openai" among the connected server products, a writable proxy, both description
 * properties present as attributes, the short one writable, and the long text not blank. The
 * public CanExecute discards those outputs, while Execute reruns the same checks before it calls
 * the service and writes the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.OpenAiService;
using Evvitor.Base.Framework.Services.OpenAiService.Models;

namespace Evvitor.Base.Framework.FrameworkServices.Operation.ViewContentActions
{
    public class SummarizeText : IViewContentAction
    {
        /// <summary>
        /// Resolved once in the constructor through the service locator; when it is null, the
        /// action is never executable.
        /// </summary>
        private readonly IOpenAiService _openAiService;

        public SummarizeText()
        {
            _openAiService = ServiceLocator.Current.GetService<IOpenAiService>();
        }

        public OperationDataResult<bool> CanExecute(FacetViewSelection
            selection)
        {
            // Only the yes/no answer is needed to enable the action, so all three outputs are
            // discarded.
            return CanExecute(selection, out _, out _, out _);
        }

        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection,
            IEnumerable<FacetViewSelection> dialogResult)
        {
            // The checks run again here instead of relying on an earlier CanExecute call, so the
            // proxy, target property and source text come from the selection as it is now.
            if (!CanExecute(selection,
                    out var proxy,
                    out var shortDescriptionProperty,
                    out var description))
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error);
            }

            // The request carries only the long description text; the proxy's context is passed
            // alongside it.
            var summarize = _openAiService.SummarizeText(proxy.Context, new SummarizeTextRequest(description));
            // Writes through the setter with the original selection token, while the read in
            // CanExecute went through the derived token.
            shortDescriptionProperty.Setter.Invoke(proxy, selection.Token, summarize);
            // Success carries the input selection as a one-item sequence built by YieldThis.
            return new OperationDataResult<ViewContentActionResult>(
                new ViewContentActionResult(null, StorageUtility.YieldThis(selection)),
                OperationResultType.Success);
        }

        private bool CanExecute(
            FacetViewSelection selection,
            out ProxyBase proxy,
            out FacetViewProperty shortDescriptionProperty,
            out string description)
        {
            // Outputs are nulled first, so every early false return leaves them assigned, as out
            // parameters require.
            proxy = null;
            shortDescriptionProperty = null;
            description = null;

            if (_openAiService == null)
            {
                return false;
            }

            if (selection.Token.Role == Role.Viewer)
            {
                return false;
            }

            if (!selection.Token.Context.Configuration.ConnectedServerProducts.Contains(
                    "service-openai"))
            {
                return false;
            }

            proxy = selection.FacetView.DataSource.GetProxy(selection);
            if (proxy == null)
            {
                return false;
            }

            if (selection.FacetView.DataSource.IsReadOnly(selection.Token, proxy))
            {
                return false;
            }

            // Property lookups and the description read go through a token derived from the
            // selection token and this proxy.
            var clonedToken = ContextToken.CreateContextTokenWithExtendedFilters(selection.Token, proxy);

            var longDescriptionProperty = clonedToken.FacetView.DataSource.GetProperty(clonedToken, "AT_DESC");
            if (longDescriptionProperty == null)
            {
                return false;
            }

            if (!longDescriptionProperty.IsAttribute(clonedToken.Context, out _))
            {
                return false;
            }

            shortDescriptionProperty = clonedToken.FacetView.DataSource.GetProperty(clonedToken, "ATX_DESC_SHORT");
            if (shortDescriptionProperty == null)
            {
                return false;
            }

            if (shortDescriptionProperty.IsReadOnly)
            {
                return false;
            }

            if (!shortDescriptionProperty.IsAttribute(clonedToken.Context, out _))
            {
                return false;
            }

            // A value that is not a string becomes null through the as cast and then fails the
            // blank check, as does text such as "   ".
            description = longDescriptionProperty.Getter.Invoke(proxy, clonedToken) as string;

            if (string.IsNullOrWhiteSpace(description))
            {
                return false;
            }

            return true;
        }
    }
}
