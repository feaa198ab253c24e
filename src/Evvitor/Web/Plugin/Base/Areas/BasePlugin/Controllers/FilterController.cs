/*
 * Answers filter lookups for a facet view as JSON. GetCandidates checks its inputs and finds the
 * filter type in the view's ordered filter set by key. It then asks that filter for suggestions
 * when no text was typed, or for candidates that match the text, and returns the list under a
 * Candidates property.
 */
namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers {
    using System.Linq;
    using System.Web;
    using System.Web.Mvc;
    using System.Web.SessionState;

    using Evvitor.Base.Framework;
    using Evvitor.Base.Framework.Configuration;
    using Evvitor.Base.Framework.Exceptions;
    using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.FrameworkServices.Web;
    using Evvitor.Base.Framework.Security;
    using Evvitor.Base.Framework.Services.ContextService;
    using Evvitor.Base.Framework.Storage.StorageCreation;
    using Evvitor.Base.Rendering;
    using Evvitor.Base.WebUtilities;
    using Evvitor.Base.WebUtilities.Security;
    using Evvitor.Web.Interfaces;
    using Evvitor.Web.Interfaces.Filters;

    [SessionState(SessionStateBehavior.ReadOnly)]
    public class FilterController : Controller {
        #region Public Methods and Operators

        /// <summary>
        ///     Filters content and returns a json formatted list.
        /// </summary>
        /// <param name="selection">
        ///     The facet view selection.
        /// </param>
        /// <param name="filterKey">
        ///     The filter key.
        /// </param>
        /// <param name="filterText">
        ///     The filter text.
        /// </param>
        /// <returns>
        ///     The JSON formatted response.
        /// </returns>
        [HttpPost]
        [ValidateInput(true)]
        [OutputCache(CacheProfile = "NoCache")]
        [Compression]
        public ActionResult GetCandidates(FacetViewSelection selection, string filterKey, string filterText) {
            var result = new OperationResult();

            // A missing selection or filter key yields an Error result serialized without a token,
            // since none is available at this point.
            if (selection == null) {
                return WebTypeDescriptorHelpers.SerializeToJson(result.SetType(OperationResultType.Error));
            }

            if (string.IsNullOrWhiteSpace(filterKey)) {
                return WebTypeDescriptorHelpers.SerializeToJson(result.SetType(OperationResultType.Error));
            }

            // Unlike the earlier checks, a missing data source throws rather than returning an
            // Error result.
            if (selection?.FacetView?.DataSource == null) {
                throw new ParameterException("dataSource", "GetCandidates");
            }

            // FirstOrDefault takes the first type with the key, so a duplicate key later in
            // OrderedTypes is never used.
            var filter = selection.FacetView.FacetViewFilterSet.OrderedTypes.FirstOrDefault(t => t.Key == filterKey);

            // A key that names no filter in this view is reported as an Error, not thrown.
            if (filter == null) {
                return WebTypeDescriptorHelpers.SerializeToJson(result.SetType(OperationResultType.Error));
            }

            // Whitespace-only text counts as empty and goes to GetSuggestions. If GetInstance
            // returns null, Candidates is null and the result is still marked Success.
            var filterResult = new { Candidates = string.IsNullOrWhiteSpace(filterText) ? filter.GetInstance()?.GetSuggestions(selection) : filter.GetInstance()?.GetCandidates(selection, filterText) };

            return WebTypeDescriptorHelpers.SerializeToJson(result.SetType(OperationResultType.Success), filterResult, selection.Token);
        }
        #endregion
    }
}
