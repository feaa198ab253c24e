/*
 * Turns one BPMN activity into a shape on the target diagram, choosing among three paths by the
 * element's runtime type. A sub-process, or a call activity without a named called element, is
 * inserted as a "SubProcessDiagram" under the diagram's proxy, and its nested process is converted
 * into the diagram it maps to. A call activity that names a called element gets an STX_FUNC_IF
 * shape bound to a global task container, which is reused or created. Any other activity becomes a
 * fresh ST_FUNC shape. Every path that reaches the end then attaches the unassociated data inputs
 * and outputs.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Bpmn20 = Evvitor.Base.Serialization.Bpml.Bpmn20;

namespace Evvitor.Base.Serialization.Bpml.Reader.Converter
{
    internal class ActivityConverter : IShapeConverter
    {

        /// <summary>
        /// The BPMN activity being converted; Convert and both helpers read its id, name, kind and
        /// data specification.
        /// </summary>
        private readonly Bpmn20.Activity _element;

        public ActivityConverter(Bpmn20.Activity element, IEventLog eventLog)
        {
            _element = element;
            EventLog = eventLog;
        }


        protected IEventLog EventLog { get; set; }


        /// <summary>
        /// Returns null when the token, the diagram or the element id is missing, or when an insert
        /// or container lookup fails on the sub-process path; otherwise returns the shape, which
        /// may also be null when the diagram holds no shape for the new item.
        /// </summary>
        public IShape Convert(ContextToken token, IDiagram diagram)
        {
            if (token == null || diagram == null) return null;
            if (_element.id == null) return null;

            // A second token is scoped to the Processes facet and its UnassignedTree view, because
            // inserts through that view's data source need it; the original token is still used
            // for storage and behaviour lookups.
            var facet = token.Context.Facets["Processes"];
            var facetView = facet.Type.FacetViews["UnassignedTree"];
            var token2 = new ContextToken(token.Context, token.Role, token.User, facet, facetView, token.CancellationToken);

            IShape shape = null;
            if (_element is Bpmn20.SubProcess)
            {
                // Passing the diagram's proxy as parent places the new sub-process under the
                // diagram being filled.
                var proxy = facetView.DataSource.Insert(token2, ProxyBase.Get(token.Context, diagram), "SubProcessDiagram", BpmnConverter.GetName(_element));
                if (proxy == null)
                    return null;

                proxy.SetAttributeValue("application/bpmn.id", CultureInfo.InvariantCulture, _element.id);
                proxy.SetAttributeValue("ATX_SUB_PROCESS_TYPE", CultureInfo.InvariantCulture, BpmnTypes.ToSubProcessType(_element));
                proxy.SetAttributeValue("ATX_SUB_PROCESS_MARKER", CultureInfo.InvariantCulture, BpmnTypes.ToSubProcessMarker(_element));

                var processModel = proxy?.GetMappedDiagram();

                var rcBehaviour = token.Context.Behaviours?.ReleaseBehaviour;
                if (rcBehaviour == null) return null;

                // The release behaviour maps the proxy's primary entity to its element container,
                // and the shape is looked up through that container's mapped item rather than
                // through the proxy itself.
                var p = ProxyBase.Get(token2.Context, rcBehaviour.GetElementContainer(proxy.PrimaryEntity));
                if (p == null) return null;

                var item = p.GetMappedItem();
                if (item == null) return null;

                // FirstOrDefault gives null when no shape of that item exists on the diagram.
                shape = diagram.GetShapesOf(item).FirstOrDefault();
                // The nested BPMN process is converted only when the inserted proxy maps to a
                // diagram.
                if (processModel != null)
                    ProcessConverter.ConvertSubProcess(token, processModel, _element as Bpmn20.SubProcess, EventLog);
            }
            else if (_element is Bpmn20.CallActivity)
            {
                var call = _element as Bpmn20.CallActivity;
                if (call.calledElement != null && !string.IsNullOrWhiteSpace(call.calledElement.Name))
                {
                    var calledActivityId = call.calledElement.Name;

                    // Looks only among OTX_FUNC_GLOBAL_CONTAINER entities for one whose bpmn.id
                    // text equals the called element name with a case-sensitive comparison, so
                    // "T1" matches "T1" but not "t1"; a missing attribute or value yields null,
                    // and "== true" treats it as no match.
                    var e = StorageFindEntitiesUtility.FindFirstEntity(token.Context.Storage, new List<string>(){"OTX_FUNC_GLOBAL_CONTAINER"}, bo => bo.GetAttribute("application/bpmn.id", CultureInfo.InvariantCulture)?.Value?.ToString().Equals(calledActivityId) == true);
                    var item = e != null ? ProxyBase.Get(token.Context, e)?.GetMappedItem() : null;
                    // Reusing a found container lets several call activities that name the same
                    // global task share one item; only when none is found is a new one created.
                    if (item == null)
                        item = CreateGlobalTaskContainer(token, calledActivityId);

                    if (item != null)
                    {
                        var shapeType = token.Context.Method.ShapeTypes["STX_FUNC_IF"];
                        // The shape is created for the existing container item at depth 0, and the
                        // whole list is stored with its dependencies before the shape is taken
                        // from it; First throws if the list holds no shape.
                        var list = MethodHelper.CreateTransientNewShape(token.Context.Method, token.Context.Storage, shapeType, diagram, 0, item).ToList();
                        token.Context.Storage.StoreWithDependencies(list);
                        shape = list.OfType<IShape>().First();
                        // Name and id go on the shape here rather than on its item, because the
                        // item is the shared container that carries the called element's id.
                        shape.SetInitialNamingAttributeValue(BpmnConverter.GetName(_element));
                        shape.SetAttributeValue("application/bpmn.id", CultureInfo.InvariantCulture, _element.id);
                    }
                }
                else
                {
                    // A call activity without a usable called element name is imported the same
                    // way as a sub-process.
                    var proxy = facetView.DataSource.Insert(token2, ProxyBase.Get(token.Context, diagram), "SubProcessDiagram", BpmnConverter.GetName(_element));
                    if (proxy == null)
                        return null;

                    proxy.SetAttributeValue("application/bpmn.id", CultureInfo.InvariantCulture, _element.id);
                    proxy.SetAttributeValue("ATX_SUB_PROCESS_TYPE", CultureInfo.InvariantCulture, BpmnTypes.ToSubProcessType(_element));
                    proxy.SetAttributeValue("ATX_SUB_PROCESS_MARKER", CultureInfo.InvariantCulture, BpmnTypes.ToSubProcessMarker(_element));

                    var processModel = proxy?.GetMappedDiagram();

                    var rcBehaviour = token.Context.Behaviours?.ReleaseBehaviour;
                    if (rcBehaviour == null) return null;

                    var p = ProxyBase.Get(token2.Context, rcBehaviour.GetElementContainer(proxy.PrimaryEntity));
                    if (p == null) return null;

                    var item = p.GetMappedItem();
                    if (item == null) return null;

                    shape = diagram.GetShapesOf(item).FirstOrDefault();
                    if (processModel != null)
                        ProcessConverter.ConvertSubProcess(token, processModel, _element as Bpmn20.SubProcess, EventLog);
                }
            }
            else
            {
                // Passing null as the item makes CreateTransientNewShape produce the shape without
                // an existing item, so name, id, type and marker are then written to shape.Item.
                var shapeType = token.Context.Method.ShapeTypes["ST_FUNC"];
                var list = MethodHelper.CreateTransientNewShape(token.Context.Method, token.Context.Storage, shapeType, diagram, 0, null).ToList();
                token.Context.Storage.StoreWithDependencies(list);
                shape = list.OfType<IShape>().First();

                shape.Item.SetInitialNamingAttributeValue(BpmnConverter.GetName(_element));
                shape.Item.SetAttributeValue("application/bpmn.id", CultureInfo.InvariantCulture, _element.id);
                shape.Item.SetAttributeValue("ATX_FUNC_TYPE", CultureInfo.InvariantCulture, BpmnTypes.ToFuncType(_element));
                shape.Item.SetAttributeValue("ATX_FUNC_MARKER", CultureInfo.InvariantCulture, BpmnTypes.ToFuncMarker(_element));
            }

            // Data inputs and outputs are attached after the branch has picked the shape,
            // whichever branch ran.
            convertIoSpecification(token, shape);

            return shape;
        }


        /// <summary>
        /// Null association lists and null input or output arrays are replaced by empty ones, so an
        /// activity that has an ioSpecification but lacks any of these parts simply adds nothing
        /// for that part.
        /// </summary>
        private void convertIoSpecification(ContextToken token, IShape shape)
        {
            if (_element.ioSpecification != null)
            {
                var dataInputAssociation = _element.dataInputAssociation ?? Enumerable.Empty<Bpmn20.DataInputAssociation>();
                var dataOutputAssociation = _element.dataOutputAssociation ?? Enumerable.Empty<Bpmn20.DataOutputAssociation>();

                // Each input or output that no association references is converted into an item
                // and connected to the shape; associated ones are skipped here.
                var dataInput = _element.ioSpecification.dataInput ?? new Bpmn20.DataInput[0];
                var dataOutput = _element.ioSpecification.dataOutput ?? new Bpmn20.DataOutput[0];

                foreach (var input in dataInput)
                {
                    // The input counts as associated only when an association targets it.
                    if (!dataInputAssociation.Any(a => a.targetRef.Equals(input.id)))
                    {
                        var item = ConverterFactory.CreateItemConverter(input, EventLog)?.Convert(token);
                        if (item == null) continue;
                        // The connection type is chosen by name, CT_IS_INP_FOR for inputs, and the
                        // connection results returned through the out parameters are discarded.
                        ShapeUtility.Connect(shape, item, out var _, out var _, x => x.Name == "CT_IS_INP_FOR", default(Direction));
                    }
                }
                foreach (var output in dataOutput)
                {
                    // An output counts as associated when any association's sourceRef contains its
                    // id, for example an association with sources "o1" and "o2" covers output
                    // "o2".
                    if (!dataOutputAssociation.Any(a => a.sourceRef.Contains(output.id)))
                    {
                        var item = ConverterFactory.CreateItemConverter(output, EventLog)?.Convert(token);
                        if (item == null) continue;
                        // Outputs are linked with CT_HAS_OUT, so the two directions use different
                        // connection types.
                        ShapeUtility.Connect(shape, item, out var _, out var _, x => x.Name == "CT_HAS_OUT", default(Direction));
                    }
                }
            }
        }

        /// <summary>
        /// Inserts a "GlobalTask" with no parent through the GlobalTasks facet's Grid view, named
        /// after the activity, resolves its element container and stamps it with the called element
        /// id rather than the activity id, so that the lookup in Convert finds it on later calls;
        /// returns null if the insert, the behaviour or the container is missing.
        /// </summary>
        private IItem CreateGlobalTaskContainer(ContextToken token, string id)
        {
            var facet = token.Context.Facets["GlobalTasks"];
            var facetView = facet.Type.FacetViews["Grid"];
            var token2 = new ContextToken(token.Context, token.Role, token.User, facet, facetView, token.CancellationToken);

            var proxy = facetView.DataSource.Insert(token2, null, "GlobalTask", BpmnConverter.GetName(_element));
            if (proxy == null)
                return null;

            var rcBehaviour = token.Context.Behaviours?.ReleaseBehaviour;
            if (rcBehaviour == null) return null;

            var item = rcBehaviour.GetElementContainer(proxy.PrimaryEntity);
            var p = item != null ? ProxyBase.Get(token.Context, item) : null;
            if (p == null) return null;

            p.SetAttributeValue("application/bpmn.id", CultureInfo.InvariantCulture, id);

            return p?.GetMappedItem();
        }
    }
}
