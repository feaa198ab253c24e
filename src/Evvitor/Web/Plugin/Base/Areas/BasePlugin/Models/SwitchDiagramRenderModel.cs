/*
 * Describes one diagram layout entry for a switch control: its key, title, and whether modelling
 * and navigation are disabled. The simple constructor defaults both flags to true. The layout
 * constructor localizes the layout ref's text key and derives the flags from the layout and the
 * token role.
 */
using System.Web;

using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models
{
    public class SwitchDiagramRenderModel
    {
        #region Constructors

        public SwitchDiagramRenderModel(string key, string title, bool modellingDisabled = true
                                        , bool navigationDisabled = true)

        {
            Key = key;
            Title = title;
            ModellingDisabled = modellingDisabled;
            NavigationDisabled = navigationDisabled;
        }

        public SwitchDiagramRenderModel(LayoutRef layoutRef, Layout layout, ContextToken token) : this(
                layoutRef.Key, layoutRef.TextKey.Localize())
        {
            IsDefault = layoutRef.IsDefault;
            // Modelling is disabled for the default Role value or Architect, or when the layout
            // disables it. The token must be non-null here.
            ModellingDisabled = token.Role.In(default(Role), Role.Architect) || layout.ModellingDisabled;
            NavigationDisabled = layout.NavigationDisabled;
        }

        #endregion Constructors

        #region Properties

        public bool IsDefault { get; private set; }
        /// <summary>
        /// No constructor sets IsPoster, so it stays false unless a caller assigns it.
        /// </summary>
        public bool IsPoster { get; set; }
        public string Key { get; private set; }
        public bool ModellingDisabled { get; private set; }
        public bool NavigationDisabled { get; private set; }
        public string Title { get; private set; }

        #endregion Properties
    }
}
