/*
 * Finds or creates the "System" item for a BPMN data store, keyed by its BPMN id. Existing
 * OTX_APPL_SYS_CONTAINER entities whose bpmn.id matches are reused. Otherwise a new system is
 * inserted without parent through the ITArchitecture facet's UnassignedTree view, its element
 * container is resolved via the release behaviour and stamped with the id. Null comes back
 * whenever the id, the token, the insert, the behaviour or the container proxy is missing.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using System.Collections.Generic;
using System.Globalization;
using Bpmn20 = Evvitor.Base.Serialization.Bpml.Bpmn20;

namespace Evvitor.Base.Serialization.Bpml.Reader.Converter
{
    internal class DataStoreConverter : IItemConverter
    {

        private readonly Bpmn20.DataStore _element;


        public DataStoreConverter(Bpmn20.DataStore element, IEventLog eventLog)
        {
            _element = element;
            EventLog = eventLog;
        }


        protected IEventLog EventLog { get; set; }

        public IItem Convert(ContextToken token)
        {
            if (_element.id == null) return null;
            if (token == null) return null;

            var facet = token.Context.Facets["ITArchitecture"];
            var facetView = facet.Type.FacetViews["UnassignedTree"];
            var token2 = new ContextToken(token.Context, token.Role, token.User, facet, facetView, token.CancellationToken);

            // The match is a case-sensitive string comparison, and a missing attribute or value
            // counts as no match.
            var e = StorageFindEntitiesUtility.FindFirstEntity(token.Context.Storage, new List<string>() { "OTX_APPL_SYS_CONTAINER" }, bo => bo.GetAttribute("application/bpmn.id", CultureInfo.InvariantCulture)?.Value?.ToString().Equals(_element.id) == true);
            var proxy = e != null ? ProxyBase.Get(token.Context, e) : null;
            if (proxy == null)
            {
                proxy = facetView.DataSource.Insert(token2, null, "System", BpmnConverter.GetName(_element));
                if (proxy == null)
                    return null;

                var rcBehaviour = token.Context.Behaviours?.ReleaseBehaviour;
                if (rcBehaviour == null) return null;

                proxy = ProxyBase.Get(token2.Context, rcBehaviour.GetElementContainer(proxy.PrimaryEntity));
                if (proxy == null) return null;

                // The id is written only on newly created containers, since found ones already
                // carry it.
                proxy.SetAttributeValue("application/bpmn.id", CultureInfo.InvariantCulture, _element.id);
            }

            return proxy?.GetMappedItem();
        }
    }
}
