/*
 * Finds or creates the global-container entity that stands for one BPMN global task and returns
 * its mapped item. Convert first searches storage for an OTX_FUNC_GLOBAL_CONTAINER entity whose
 * application/bpmn.id attribute equals the task id. If none is found, it inserts a new GlobalTask
 * through the Grid view of the GlobalTasks facet. It then resolves the element container of the
 * new entity through the release behaviour and writes the BPMN id onto it, so a later conversion
 * of the same id finds it again. Any missing piece along the way yields null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Serialization.Bpml.Bpmn20;

using ProxyBase = Evvitor.Base.Framework.BusinessObjects.ProxyBase;

namespace Evvitor.Base.Serialization.Bpml.Reader.Converter
{
    internal class GlobalTaskConverter : IItemConverter
    {
        private readonly GlobalTask _element;

        protected IEventLog EventLog { get; set; }

        public GlobalTaskConverter(GlobalTask element, IEventLog eventLog)
        {
            this._element = element;
            this.EventLog = eventLog;
        }

        public IItem Convert(
            ContextToken token)
        {
            // A task without an id could never be matched by the search below, so it is skipped
            // with null.
            if (_element.id == null)
                return null;

            if (token == null)
                return null;

            var atomicFacet = token.Context.Facets["GlobalTasks"];

            var atomicView = atomicFacet.Type.FacetViews["Grid"];

            // This token is scoped to the GlobalTasks facet and its Grid view. The insert below
            // runs under it, while the caller's token keeps its own facet and view.
            var atomicToken = new ContextToken(token.Context, token.Role, token.User, atomicFacet, atomicView, token.CancellationToken);

            // The predicate compares the attribute's string form with the task id. The
            // null-conditional chain gives null for an entity without the attribute, and comparing
            // with true turns that null into a non-match.
            IEntity element = StorageFindEntitiesUtility.FindFirstEntity(token.Context.Storage,
                                                                         new List<string>
                                                                             {
                                                                                 "OTX_FUNC_GLOBAL_CONTAINER"
                                                                             },
                                                                         e =>
                                                                         e.GetAttribute(
                                                                             "application/bpmn.id",
                                                                             CultureInfo.
                                                                                 InvariantCulture)
                                                                          ?.Value
                                                                          ?.ToString()
                                                                          .Equals(
                                                                              _element.id) ==
                                                                         true);
            ProxyBase proxyBase = element != null ? ProxyBase.Get(token.Context, element) : null;

            if (proxyBase is null)
            {
                // Inserts an object of type GlobalTask named after the BPMN element. The returned
                // object is not the container itself; the container is looked up next.
                ProxyBase atomic = atomicView.DataSource.Insert(atomicToken, null, "GlobalTask", BpmnConverter.GetName(_element));
                if (atomic is null)
                    return null;

                var container = token.Context.Behaviours?.ReleaseBehaviour;

                if (container is null)
                    return null;
                element = container.GetElementContainer(atomic.PrimaryEntity);
                proxyBase = element != null ? ProxyBase.Get(token.Context, element) : null;
                if (proxyBase is null)
                    return null;
                
                // Only a newly created container gets the id here, because an existing one was
                // already found by that same id.
                proxyBase.SetAttributeValue("application/bpmn.id", CultureInfo.InvariantCulture, _element.id);
            }

            return proxyBase?.GetMappedItem();
        }
    }
}
