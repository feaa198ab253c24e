/*
 * Finds or creates the "InOut" item for a BPMN data object, data input or data output, keyed by
 * its BPMN id. The search covers OTX_TECH_TRM_CONTAINER entities whose bpmn.id attribute matches;
 * when none matches, a new entry is inserted through the InputsOutputs facet's Grid view, resolved
 * to its element container via the release behaviour and stamped with the id. Converting the same
 * id twice therefore returns the same item.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using System.Collections.Generic;
using System.Globalization;
using Bpmn20 = Evvitor.Base.Serialization.Bpml.Bpmn20;

namespace Evvitor.Base.Serialization.Bpml.Reader.Converter
{
    internal class DataObjectConverter : IItemConverter
    {

        /// <summary>
        /// Stored as BaseElement so the three constructors can share one field; Convert uses only
        /// the id and the name.
        /// </summary>
        private readonly Bpmn20.BaseElement _element;


        public DataObjectConverter(Bpmn20.DataObject element, IEventLog eventLog)
        {
            _element = element;
            EventLog = eventLog;
        }

        public DataObjectConverter(Bpmn20.DataInput element, IEventLog eventLog)
        {
            _element = element;
            EventLog = eventLog;
        }

        public DataObjectConverter(Bpmn20.DataOutput element, IEventLog eventLog)
        {
            _element = element;
            EventLog = eventLog;
        }


        protected IEventLog EventLog { get; set; }

        public IItem Convert(ContextToken token)
        {
            // Null comes back for a missing id, a missing token, a failed insert, an absent
            // release behaviour or a container with no proxy.
            if (_element.id == null) return null;
            if (token == null) return null;

            var facet = token.Context.Facets["InputsOutputs"];
            var facetView = facet.Type.FacetViews["Grid"];
            var token2 = new ContextToken(token.Context, token.Role, token.User, facet, facetView, token.CancellationToken);

            // The comparison is case-sensitive, and an entity without the attribute or value never
            // matches.
            var e = StorageFindEntitiesUtility.FindFirstEntity(token.Context.Storage, new List<string>() { "OTX_TECH_TRM_CONTAINER" }, bo => bo.GetAttribute("application/bpmn.id", CultureInfo.InvariantCulture)?.Value?.ToString().Equals(_element.id) == true);
            var proxy = e != null ? ProxyBase.Get(token.Context, e) : null;
            if (proxy == null)
            {
                proxy = facetView.DataSource.Insert(token2, null, "InOut", BpmnConverter.GetName(_element));
                if (proxy == null)
                    return null;

                var rcBehaviour = token.Context.Behaviours?.ReleaseBehaviour;
                if (rcBehaviour == null) return null;

                var item = rcBehaviour.GetElementContainer(proxy.PrimaryEntity);
                proxy = item != null ? ProxyBase.Get(token.Context, item) : null;
                if (proxy == null) return null;

                // Stamping the id on the container makes the next conversion of the same element
                // find it instead of inserting again.
                proxy.SetAttributeValue("application/bpmn.id", CultureInfo.InvariantCulture, _element.id);
            }

            return proxy.GetMappedItem();
        }
    }
}
