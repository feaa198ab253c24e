using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using System.ComponentModel;
using System.Xml.Serialization;
using IViewContentAction = Evvitor.Base.Framework.FrameworkServices.Configuration.Method.IViewContentAction;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    /// <summary>
    /// Definition of an action.
    /// Has a reference to the implementation via the <see cref="Provider"/>.
    /// Can be added to views via <see cref="SimpleGroupItem.Actions"/>.
    /// Can be executed directly via <see cref="ActionSetting"/>.
    /// </summary>
    public class ActionDefinition : SimpleGroupItem
    {
        /// <summary>
        /// Additional text which asks the user for confirmation after he wants to execute the action.
        /// For IGNORE / SEPERATE penetration, placeholders are resolved.
        /// </summary>
        [XmlAttribute]
        public string ConfirmTextKey { get; set; }

        ///<inheritdoc/>
        public override string DefaultTextKey => $"Views.Action.{Key}";

        /// <summary>
        /// The facettype name of a dialog view.
        /// </summary>
        [XmlAttribute]
        public string DialogFacetType { get; set; }

        /// <summary>
        /// The name of a dialog view.
        /// </summary>
        [XmlAttribute]
        public string DialogFacetViewType { get; set; }

        /// <summary>
        /// The base view type of <see cref="DialogFacetViewType"/> in <see cref="DialogFacetType"/>.
        /// This is needed to check if a dialog is an additionalcontentfacet and can happen even before entering the dialog.
        /// </summary>
        public string FacetViewTypeBaseType
        {
            get
            {
                // An empty string rather than null means no dialog view type could be resolved.
                string dialogViewType = string.Empty;

                if (!string.IsNullOrWhiteSpace(DialogFacetType) &&
                     !string.IsNullOrWhiteSpace(DialogFacetViewType))
                {
                    // The rule set comes from the current context service, so the result depends
                    // on the context active when the property is read.
                    var ruleSet = ServiceLocator.Current.GetService<IContextService>()?.Current?.RuleSet;
                    // Both the facet type and the view must exist by name; a missing one leaves
                    // the result empty.
                    if (ruleSet != null &&
                        ruleSet.FacetTypes.TryGetValue(DialogFacetType, out Rules.FacetType facetType) &&
                        facetType.FacetViews.TryGetValue(DialogFacetViewType, out Rules.FacetView facetView))
                        dialogViewType = facetView.Type.ToString();
                }

                return dialogViewType;
            }
        }

        /// <summary>
        /// The type of the implementation.
        /// </summary>
        [XmlAttribute]
        public string Implementation
        {
            // The implementation name is stored on the provider setting so Provider and
            // Implementation always agree.
            get => _provider.Implementation;
            set => _provider.Implementation = value;
        }

        /// <summary>
        /// Created once per definition and never replaced, which keeps Provider stable across XML
        /// deserialization.
        /// </summary>
        private readonly ActionDefinitionProviderSetting _provider = new ActionDefinitionProviderSetting();

        /// <summary>
        /// <c>True</c> if the actions is globally available, <c>false</c> otherwise.
        /// </summary>
        [XmlAttribute, DefaultValue(false)]
        public bool IsGlobal { get; set; }

        /// <summary>
        /// Setting to an <see cref="IViewContentAction"/>.
        /// </summary>
        public ProviderSetting<IViewContentAction> Provider => _provider;

        ///<inheritdoc cref="ActionSetting.ActionText"/>
        public string ActionText(IStorage storage) => this.GetLocalizedDisplayName(storage, null, CultureVariant.Action);

        ///<inheritdoc cref="ActionSetting.ConfirmText"/>
        public string ConfirmText(IStorage storage) => ConfirmTextKey?.AsLocalizable().GetLocalizedDisplayName(storage, ExternalServices.GetDataCulture());

        private class ActionDefinitionProviderSetting : ProviderSetting<IViewContentAction>
        {
            /// <summary>
            /// Relative implementation names are resolved against this namespace.
            /// </summary>
            protected override string DefaultNamespace => "Evvitor.Base.Framework.FrameworkServices";
        }
    }
}
