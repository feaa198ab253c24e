using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Mvc;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.WebUtilities;
using Evvitor.Web.Interfaces;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models
{
    public class UserInformationModel
    {
        #region Constructors

        public UserInformationModel(IUser user, ControllerContext context, IEnumerable<IMenuItem> menuItems
                                    , bool showTrailingInformation = false)
        {
            User = user;
            UserProxy = ProxyBase.Get(WebApplication.Current.StorageContext, user, null);
            // The "Users" facet type and its "UserInformationHeader" view must exist; the indexers
            // will fail otherwise.
            FacetViews = WebApplication.Current.StorageContext.RuleSet.FacetTypes["Users"].OrderedFacetViews
                .Where(v => v.ShowInUserInformation).ToList();
            HeaderFacetView
                = WebApplication.Current.StorageContext.RuleSet.FacetTypes["Users"].FacetViews[
                    "UserInformationHeader"];
            MenuItems = menuItems;
            ContextObject = context;
            ShowTrailingInformation = showTrailingInformation;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Data cultures not already shown in Cultures, excluding the default, ordered by the
        /// parent culture's native name so regional variants sort next to their language.
        /// </summary>
        public IEnumerable<CultureInfo> AdditionalCultures
        {
            get
            {
                var context = WebApplication.Current.StorageContext;
                return context.DataCultures.Except(Cultures).Where(
                    c => !c.Equals(context.DefaultDataCulture)).OrderBy(
                    c => c.Parent?.NativeName ?? c.NativeName);
            }
        }

        public ControllerContext ContextObject { get; private set; }

        /// <summary>
        /// Return a list of all cultures that should be visible
        /// for the current user.
        /// </summary>
        /// <remarks>
        /// For unauthenticated or generic users, this is
        /// the list of mandatory cultures.
        /// Other users may specify secondary cultures in their profile.
        /// </remarks>
        public IEnumerable<CultureInfo> Cultures
        {
            get
            {
                var context = WebApplication.Current.StorageContext;

                var primaryCulture = UserUtility.GetPrimaryCulture(User, context);
                var secondaryCultures = UserUtility.GetSecondaryCultures(User, context);

                // A profile culture of either kind takes precedence over the mandatory cultures.
                if (primaryCulture != null || secondaryCultures.IsNotEmpty())
                {
                    // The primary culture comes first; the secondary ones follow sorted, without
                    // duplicates of the primary and without the default data culture. The primary
                    // culture itself is not filtered against the default.
                    return primaryCulture.YieldThis() //can be null!
                        .Union(secondaryCultures.Except(primaryCulture.YieldThis())
                                    .Where(c => !c.Equals(context.DefaultDataCulture))
                                    .OrderBy(c => c.Parent?.NativeName ?? c.NativeName));
                }

                // Fallback when the profile defines no cultures: mandatory cultures minus the
                // default data culture.
                return context.MandatoryCultures
                    .Except(context.DefaultDataCulture.YieldThis())
                    .OrderBy(c => c.Parent?.NativeName ?? c.NativeName);
            }
        }

        public CultureInfo DefaultCulture
            => WebApplication.Current.StorageContext.DefaultDataCulture;

        public IEnumerable<FacetView> FacetViews { get; private set; }
        public FacetView HeaderFacetView { get; private set; }

        public bool IsValidUser
            => User != null;

        public IEnumerable<IMenuItem> MenuItems { get; private set; }

        /// <summary>
        /// In case of nested partial calls (e.g. ViewSwitchBar
        /// inside the leftbarcontainer), the partial rendering
        /// does not work with the custom ControllerContext
        /// below but expects a ViewContext.
        ///
        /// Unlike other ViewModels, we got the ParentControllerContext
        /// parameter from above to inject into the nested call.
        /// </summary>
        public ControllerContext ParentControllerContext => ContextObject;

        /// <summary>
        /// Null when the stored context is a plain ControllerContext.
        /// </summary>
        public ViewContext ParentViewContext => ContextObject as ViewContext;
        public bool ShowTrailingInformation { get; private set; }
        public IUser User { get; private set; }

        public ProxyBase UserProxy { get; }

        #endregion Properties
    }
}
