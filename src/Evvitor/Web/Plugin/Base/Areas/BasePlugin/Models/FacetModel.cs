using System;
using Evvitor.Web.Interfaces;
using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Rendering;
using Evvitor.Base.WebUtilities;
using Evvitor.Base.WebUtilities.Security;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models
{
    /// <summary>
    /// Wraps an <see cref="Facet"/> instance and allows to access display properties of its individual facet views.
    /// </summary>
    public class FacetModel : IPageTitle
    {
        private readonly Facet _facet;

        private readonly FacetType _facetType;

        #region Constructor

        /// <summary>
        /// Initialises a new instance of the <see cref="FacetModel"/> class.
        /// </summary>
        /// <param name="facet">The wrapped facet instance.</param>
        /// <param name="isDialog">Indicates if the facet is displayed in a dialog.</param>
        public FacetModel(Facet facet, bool isDialog = false)
        {
            IsDialog = isDialog;
            _facet = facet;
            // The facet type is read once here, so a null facet throws a NullReferenceException
            // before the view check runs.
            _facetType = facet.Type;
            // A facet type without configured views cannot be displayed, so construction fails
            // early instead of when a view is chosen.
            if (_facetType.OrderedFacetViews.Count == 0)
                throw new InvalidOperationException(string.Format("There are no views configured for facet {0}.", _facetType.Name));
        }

        #endregion Constructor

        #region Properties

        /// <summary>
        /// Returns if the <see cref="IPageTitle.PageTitle"/> is hidden in the view.
        /// </summary>
        public bool HidePageTitle
        {
            get { return _facetType.HidePageTitle; }
        }

        /// <inheritdoc cref="IPageTitle.IsAlreadyLocalized"/>
        public bool IsAlreadyLocalized
        {
            // The page title comes from the localized display name, so the view must not translate
            // it again.
            get { return true; }
        }

        /// <summary>
        /// Indicates if the facet is displayed as dialog.
        /// </summary>
        public bool IsDialog { get; set; }

        /// <inheritdoc cref="IPageTitle.PageTitle"/>
        public string PageTitle
        {
            // Read on every access from the current storage, so the title follows the storage
            // context at render time rather than at construction.
            get { return _facetType.GetLocalizedDisplayName(WebApplication.Current.StorageContext.Storage); }
        }

        #endregion Properties
    }
}
