/*
 * Fills an entity's description attribute with text that the OpenAI service generates from the
 * entity's type display name and its name. Both public methods go through the private CanExecute.
 * That method checks service availability, the user's role, the connected "service-openai"
 * product, an editable proxy, and the AT_NAME and AT_DESC attribute properties. It hands the
 * proxy, the description property and the name back through out parameters. Execute reuses those
 * outputs to build the request, write the generated text, and report the selection as updated. The
 * service is resolved once, in the constructor.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.OpenAiService;
using Evvitor.Base.Framework.Services.OpenAiService.Models;
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.BusinessObjects;

namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <summary>
    /// Action returned for view and dialog configurations
    /// </summary>
    public class GenerateDescriptionByTypeAndName : IViewContentAction
    {
        private readonly IOpenAiService _openAiService;
        
        /// <summary>
        /// Initializes a new instance of the class
        /// </summary>
        public GenerateDescriptionByTypeAndName()
        {
            // Resolved once per instance; if the locator returns null, CanExecute rejects every
            // selection.
            _openAiService = ServiceLocator.Current.GetService<IOpenAiService>();
        }

        /// <inheritdoc />
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            // Runs the full check and discards the resolved proxy, property and name.
            return CanExecute(selection, out _, out _, out _);
        }

        /// <inheritdoc />
        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            // Execute does not depend on an earlier CanExecute call. It repeats the checks and
            // uses their outputs, returning an Error with null data if any check fails.
            if (!CanExecute(selection, out var proxy, out var descriptionProperty, out var name))
            {
                return new OperationDataResult<ViewContentActionResult>(
                    data: null, type: OperationResultType.Error);
            }

            // The type name is localized with the fixed culture 1033 (en-US) regardless of the
            // user's culture, so the request always carries the en-US display name.
            var type = FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(proxy.ElementType, proxy.Context.Storage, CultureInfo.GetCultureInfo(1033));
            
            // Get 
            var description = _openAiService.GenerateDescriptionByTypeAndName(proxy.Context, new GenerateDescriptionByTypeAndNameRequest(type, name));
            
            // Write
            descriptionProperty.Setter(proxy, selection.Token, description);
            
            // The update list contains only this selection, marking it as changed after the
            // description setter has run.
            return new OperationDataResult<ViewContentActionResult>(
                data: new ViewContentActionResult(
                    updates: StorageUtility.YieldThis(selection)),
                type: OperationResultType.Success);
        }

        /// <summary>
        /// The out parameters are nulled first because C# requires them to be assigned before any
        /// return. On a false result, proxy or descriptionProperty may still hold values set before
        /// the failing check.
        /// </summary>
        private bool CanExecute(FacetViewSelection selection, out ProxyBase proxy, out FacetViewProperty descriptionProperty, out string name)
        {
            proxy = null;
            descriptionProperty = null;
            name = null;
            
            if (_openAiService == null)
            {
                return false;
            }

            // must be above viewer
            if (selection.Token.Role == Role.Viewer)
            {
                return false;
            }

            // use service
            if (!selection.Token.Context.Configuration.ConnectedServerProducts.Contains("service-openai"))
            {
                // The configuration's list of connected server products must contain the exact
                // string "service-openai".
                return false;
            }

            // object selected
            proxy = selection.FacetView.DataSource.GetProxy(selection);
            if (proxy == null)
            {
                return false;
            }
            
            // not readonly
            if (selection.FacetView.DataSource.IsReadOnly(selection.Token, proxy))
            {
                return false;
            }
            
            // name and description 
            var token = ContextToken.CreateContextTokenWithExtendedFilters(selection.Token, proxy);
            // Properties are looked up through the extended token's data source, so they belong to
            // the selected entity's context.
            var nameProperty = token.FacetView.DataSource.GetProperty(token, "AT_NAME");
            if (nameProperty == null)
            {
                return false;
            }
            
            // name is attribute
            if (!nameProperty.IsAttribute(token.Context, out _))
            {
                return false;
            }
            
            descriptionProperty = token.FacetView.DataSource.GetProperty(token, "AT_DESC");
            if (descriptionProperty == null)
            {
                return false;
            }

            // A read-only description property blocks the action even when the proxy itself is
            // editable.
            if (descriptionProperty.IsReadOnly)
            {
                return false;
            }

            // description is attribute
            if (!descriptionProperty.IsAttribute(token.Context, out _))
            {
                return false;
            }

            // A name value that is not a string becomes null through "as" and is rejected, as are
            // whitespace-only names.
            name = nameProperty.Getter(proxy, token) as string;
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            return true;
        }
    }
}
