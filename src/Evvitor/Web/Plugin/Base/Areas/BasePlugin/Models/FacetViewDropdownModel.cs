using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models
{
    /// <summary>
    /// Wraps an <see cref="Facet"/>, <see cref="FacetView"/> and <see cref="Role"/> instance to be displayed on the facet view switching menu.
    /// </summary>
    public class FacetViewDropdownModel
    {
        /// <summary>
        /// All three properties read through this token, so they reflect whatever the token holds
        /// when they are read.
        /// </summary>
        private ContextToken _token;

        /// <summary>
        /// Initialises a new instance of the <see cref="FacetViewDropdownModel"/> class.
        /// </summary>
        /// <param name="token">The token representing a facet view configuration.</param>
        public FacetViewDropdownModel(ContextToken token)
        {
            _token = token;
        }

        /// <summary>
        /// The wrapped facet instance.
        /// </summary>
        public Facet Facet
        {
            // The facet, view and role are not copied; a null token fails on first property
            // access, not in the constructor.
            get { return _token.Facet; }
        }

        /// <summary>
        /// The wrapped facet view instance.
        /// </summary>
        public FacetView FacetView
        {
            get { return _token.FacetView; }
        }

        /// <summary>
        /// The wrapped role instance.
        /// </summary>
        public Role Role
        {
            get { return _token.Role; }
        }
    }
}
