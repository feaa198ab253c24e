/*
 * Collects the values a diagram widget needs from two selections: the page's context selection and
 * a widget selection that the constructor builds for the widget's own detail view. When the
 * widget's "DiagramWidget" group holds a non-empty related context, that context's first item
 * supplies the context key, facet name and navigation view key. Otherwise each property falls back
 * through a ?? chain to the context selection's proxy or facet. DiagramView is rebuilt on every
 * read and is excluded from JSON by its attribute.
 */
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Newtonsoft.Json;
using System;

namespace Evvitor.Base.Framework.BehaviourProviders.Widgets.BusinessObjects
{
    public class DiagramWidgetData
    {
        private const string DIAGRAM_RENDER_MODE_ATTRIBUTE = "ATX_WIDGET_DIAGRAM_RENDER_MODE";
        private const string ELEMENT_POSTERS_FACET_TYPE_KEY = "ElementPosters";

        /// <summary>
        /// Without a diagram item, only element-poster widgets fall back to the context selection's
        /// key; any other facet gives null.
        /// </summary>
        public string ContextKey => DiagramView?.ItemsSource.FirstOrDefault()?.EntityOriginKey 
                                        ?? (IsElementPoster ? _contextSelection.ContextKey : null);

        public string DiagramRenderMode => _widgetEntity.GetAttributeValue<string>(DIAGRAM_RENDER_MODE_ATTRIBUTE, CultureInfo.InvariantCulture);
        /// <summary>
        /// Facet name from the diagram item, else from the facet type of the context selection's
        /// proxy, else from the context facet itself.
        /// </summary>
        public string FacetName => DiagramView?.ItemsSource.FirstOrDefault()?.FacetName 
                                        ?? _contextSelection.FacetView.DataSource.GetProxy(_contextSelection)?.FacetType.Name 
                                        ?? _contextSelection.Facet.Type.Name;

        public string FacetViewKey
        {
            get
            {
                string facetName = DiagramView?.ItemsSource.FirstOrDefault()?.FacetName
                                    ?? _contextSelection.FacetView.DataSource.GetProxy(_contextSelection)?.FacetType.Name
                                    ?? _contextSelection.Facet.Type.Name;

                // The "PersonalizedDiagram" view wins only when the facet is found in the rules
                // and its type defines that view; an unknown facet name also yields "Diagram".
                if (_contextSelection.Token.Context.Rules.Facets.TryGetValue(facetName, out Facet facet)
                    && facet.Type.FacetViews.TryGetValue("PersonalizedDiagram", out var facetView))
                {
                    return "PersonalizedDiagram";
                }

                return "Diagram";
            }
        }

        public bool HasDiagramView => DiagramView != null;

        public bool IsElementPoster => _contextSelection.Facet.Type.Name.Equals(ELEMENT_POSTERS_FACET_TYPE_KEY);

        /// <summary>
        /// Tried in order: the diagram item's view key, the facet type's default view name, then
        /// the Diagram or PersonalizedDiagram choice above.
        /// </summary>
        public string NavigationFacetViewKey => DiagramView?.ItemsSource.FirstOrDefault()?.FacetViewKey
                                                    ?? _contextSelection.Facet.Rules.Facets[FacetName].Type.DefaultViewName
                                                    ?? FacetViewKey;

        [JsonIgnore]
        private RelatedContext DiagramView
        {
            get
            {
                string name = "DiagramWidget";
                IFacetViewDataSource source = _widgetSelection.FacetView.DataSource;
                // A missing group gives null, and so does a group whose related contexts are all
                // empty for the widget token and proxy.
                RelatedContextBase relatedContext = source.GetGroup(name)?.Properties
                                            .Select(p => p.GroupItem)
                                            .OfType<RelatedContextBase>()
                                            .FirstOrDefault(c => !c.IsEmpty(_widgetSelection.Token, _widgetProxy));
                if (relatedContext == null)
                    return null;
                return new RelatedContext(relatedContext, _widgetProxy, _widgetSelection.Token);
            }
        }

        private readonly FacetViewSelection _contextSelection;
        private readonly IEntity _widgetEntity;
        private readonly ProxyBase _widgetProxy;
        private readonly FacetViewSelection _widgetSelection;

        public DiagramWidgetData(ProxyBase widgetProxy, FacetViewSelection contextSelection)
        {
            _widgetProxy = widgetProxy;
            _widgetEntity = _widgetProxy.PrimaryEntity;
            // The widget selection targets the "Detail" view of the widget's facet type, or of the
            // context facet when the proxy has no facet type, keyed by the widget entity's origin
            // key.
            _widgetSelection = new FacetViewSelection(CreateContextToken(contextSelection.Token, widgetProxy.FacetType?.Name ?? contextSelection.Token.Facet.Type.Name, "Detail"),
                _widgetProxy.PrimaryEntity.OriginKey);

            _contextSelection = contextSelection;
        }
        private static ContextToken CreateContextToken(ContextToken token, string facetName, string facetViewKey)
        {
            // Without rules no token can be built, so the widget selection gets a null token.
            if (token.Context.Rules == null)
                return null;
            Facet facet = token.Context.Rules.Facets[facetName];
            // A null facet from the lookup gives a null view instead of dereferencing it.
            FacetView facetViewObj = facet?.Type.FacetViews[facetViewKey];
            return new ContextToken(token.Context, token.Role, token.User, facet, facetViewObj, token.CancellationToken);
        }
    }
}
