using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
    public class FacetViewSelection
    {
        /// <summary>
        /// Used for JSON deserialization, so no token is required and Token stays null.
        /// </summary>
        [Newtonsoft.Json.JsonConstructorAttribute]
        public FacetViewSelection(string contextKey, string selectionKey = null
                                , string variantKey = null               , string versionKey = null
                                , IEnumerable<string> secondaryKeys = null
                                , RouteInformation routeData = null)
        {
            this.Token = null;

            this.ContextKey = contextKey;

            this.SelectionKey   = selectionKey;
            this.VariantKey     = variantKey;
            this.VersionKey     = versionKey;

            // A null key list becomes an empty sequence, so MasterKey and SlaveKeys never see
            // null.
            this.SelectionKeys  = Evvitor.LinqUtility.CheckNull(secondaryKeys);
            this.RouteData      = routeData;
        }

        public FacetViewSelection(ContextToken token
                                , string contextKey, string selectionKey = null
                                , string variantKey = null, string versionKey = null
                                , IEnumerable<string> secondaryKeys = null
                                , RouteInformation routeData = null)
        {
            // A token is required here; Facet, FacetView and the proxy lookups depend on it.
            this.Token = token ?? throw new ParameterException(nameof(token), ".ctor");

            this.ContextKey = contextKey;

            this.SelectionKey   = selectionKey;
            this.VariantKey     = variantKey;
            this.VersionKey     = versionKey;

            this.SelectionKeys  = Evvitor.LinqUtility.CheckNull(secondaryKeys);
            this.RouteData      = routeData;
        }


        /// <summary>
        /// The identifier of the selected context.
        /// </summary>
        public string ContextKey { get; }

        /// <summary>
        /// Provides access to the facet of the ContextToken's context method.
        /// </summary>
        public Facet Facet => this.Token?.Facet;

        /// <summary>
        /// Provides access to the facetview of the ContextToken's context method.
        /// </summary>
        public FacetView FacetView => this.Token?.FacetView;

        /// <summary>
        /// A whitespace-only context key counts as no selection.
        /// </summary>
        public bool IsSelectionSet => !String.IsNullOrWhiteSpace(this.ContextKey);

        public string MasterKey => SelectionKeys.FirstOrDefault();

        public RouteInformation RouteData { get; set; }

        /// <summary>
        /// The identifier of the selected data element
        /// </summary>
        public string SelectionKey { get; }

        /// <summary>
        /// all keys which are selected 
        /// -> might be 0 element 
        /// -> might be more then one element
        /// </summary>
        public IEnumerable<string> SelectionKeys { get; }

        /// <summary>
        /// Special Feature for Detail Enabled Facetview's 
        /// They will take the first SelectionKeys Key as the master key
        /// all others as the slave keys
        /// -> return all but the first
        /// </summary>
        public IEnumerable<string> SlaveKeys => SelectionKeys.Skip(1); 

        
        /// <summary>
        /// An identifier or a value which modifies the context method or returns it's result in versioned way.
        /// </summary>
        public ContextToken Token { get; }

        /// <summary>
        /// An identifier or a value which modifies the context method or returns it's result in an adapted way.
        /// </summary>
        public string VariantKey { get; }

        /// <summary>
        /// An idenpendend version of the FacetView.
        /// </summary>
        public string VersionKey { get; }

        public override string ToString()
        {
            return $"{this.Token};ContextKey={this.ContextKey};SelectionKey={this.SelectionKey};VersionKey={this.VersionKey}";
        }

        /// <summary>
        /// Copies every key and the route data but replaces the token.
        /// </summary>
        public FacetViewSelection WithContextToken(ContextToken token) => new FacetViewSelection(token, ContextKey, SelectionKey, VariantKey, VersionKey, SelectionKeys, this.RouteData);

        /// <summary>
        /// Eliminate the usage of dataType and dataElementsType Prototypes and return the DataSource from SelectionContext.
        /// </summary>

        internal IEnumerable<ProxyBase> GetAllSelectedProxys()
        {
            //case 1) SelectionValue single element not detail enabled 
            //case 2) CombinedView or SingleView with detail
            return (SelectionKeys.IsEmpty())
                         ? StorageUtility.YieldThis(this.FacetView.DataSource.GetProxy(this))
                         : 
                         SelectionKeys.Select(key => this.FacetView.DataSource.GetProxy(this.Token, key)).ExcludeNullValues();
        } //GetAllSelectedProxys()
    }
}
