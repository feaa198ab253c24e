/*
 * Turns one BPMN event read from the file into a stored diagram shape, then copies its id, name,
 * trigger and event type onto the shape's item. The constructor keeps the event and its parent
 * element. Convert picks a shape type from the kind of event, creates and stores the shape with
 * its dependent objects, and only then writes the attributes. Start events, end events and all
 * other events each get their own shape type and trigger attribute, so the kind checks in Convert
 * and DetermineShapeType must stay in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Serialization.Bpml.Bpmn20;

namespace Evvitor.Base.Serialization.Bpml.Reader.Converter
{
    internal class EventConverter : IShapeConverter
    {
        private readonly Event _element;
        /// <summary>
        /// Containing BPMN element. It is read only to decide whether a start event sits in a
        /// SubProcess that is triggered by an event.
        /// </summary>
        private readonly BaseElement _parent;
        
        protected IEventLog EventLog { get; set; }

        public EventConverter(Event element, BaseElement parent, IEventLog eventLog)
        {
            this._element = element;
            this._parent = parent;
            this.EventLog = eventLog;
        }

        public IShape Convert(ContextToken token, IDiagram diagram)
        {
            if (token == null || diagram == null)
                return null;

            string shapeType = this.DetermineShapeType();

            // The key comes from DetermineShapeType, so it is always one of three fixed shape-type
            // names looked up in the method's shape types.
            IShapeType shapeRef = token.Context.Method.ShapeTypes[shapeType];

            List<IStorable> shapes = MethodHelper.CreateTransientNewShape(token.Context.Method, token.Context.Storage, shapeRef,
                                                                          diagram, 0, null).ToList();

            // The shape is stored before any attribute is written, so the attribute writes below
            // act on an item that is already in storage.
            token.Context.Storage.StoreWithDependencies(shapes);

            // First throws InvalidOperationException if the created objects hold no IShape. The
            // other entries are dependent objects stored along with the shape.
            IShape shape = shapes.OfType<IShape>().First();
            StorageUtility.SetInitialNamingAttributeValue(shape.Item, BpmnConverter.GetName(_element));

            //add special attributes
            StorageUtility.SetAttributeValue(shape.Item,
                                             "application/bpmn.id",
                                             System.Globalization.CultureInfo.InvariantCulture,
                                             _element.id);

            //special treatment for start events
            if (_element is StartEvent)
            {
                // This is true only when the parent is a SubProcess whose triggeredByEvent flag is
                // set. Any other parent, including null, gives false, and that value is passed on
                // to the trigger mapping.
                bool hideTypesEnabled = _parent is SubProcess && ((SubProcess)_parent).triggeredByEvent;
                StorageUtility.SetAttributeValue(shape.Item,
                                                 "ATX_EV_START_TRIGGER",
                                                 System.Globalization.CultureInfo.InvariantCulture,
                                                 BpmnTypes.ToStartEventTrigger(_element as StartEvent, hideTypesEnabled));
            }
            else if (_element is EndEvent)
            {
                StorageUtility.SetAttributeValue(shape.Item,
                                                 "ATX_EV_END_TRIGGER",
                                                 System.Globalization.CultureInfo.InvariantCulture,
                                                 BpmnTypes.ToEndEventTrigger(_element as EndEvent));
            }
            else
            {
                StorageUtility.SetAttributeValue(shape.Item,
                                                 "ATX_EV_INTERMEDIATE_TRIGGER",
                                                 System.Globalization.CultureInfo.InvariantCulture,
                                                 BpmnTypes.ToIntermediateEventTrigger(_element));
            }

            StorageUtility.SetAttributeValue(shape.Item,
                                             "ATX_EV_TYPE",
                                             System.Globalization.CultureInfo.InvariantCulture,
                                             BpmnTypes.ToEventType(_element));

            return shape;
        }

        /// <summary>
        /// Start is checked first, then end. Every other event falls through to the intermediate
        /// shape type, which matches the attribute branches in Convert.
        /// </summary>
        private string DetermineShapeType()
        {
            if (_element is StartEvent)
                return "STX_EV_START";
            if (_element is EndEvent)
                return "STX_EV_END";
            return "STX_EV_INTERMEDIATE";
        }
    }
}
