/*
 * Turns one BPMN gateway into a stored rule shape, naming it and recording its BPMN id and rule
 * type. Convert asks determineShapeType for a shape type, creates and stores the shape with its
 * dependent objects, and then writes the rule type into the attribute that belongs to that shape
 * type. determineShapeType returns only the AND, OR or XOR names, so exactly one of the three
 * rule-type attributes is always set. Gateway kinds that match no branch fall back to the OR
 * shape.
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
    internal class GatewayConverter : IShapeConverter
    {
        private readonly Gateway _element;

        protected IEventLog EventLog { get; set; }

        public GatewayConverter(Gateway element, IEventLog eventLog)
        {
            this._element = element;
            this.EventLog = eventLog;
        }

        public IShape Convert(ContextToken token, IDiagram diagram)
        {
            if (token == null || diagram == null)
                return null;

            string shapeType = this.determineShapeType();

            IShapeType shapeRef = token.Context.Method.ShapeTypes[shapeType];

            // Creates the shape and its dependent objects in the given diagram. The whole list is
            // stored, so the dependencies are written together with the shape.
            List<IStorable> shapes = MethodHelper.CreateTransientNewShape(token.Context.Method, token.Context.Storage, shapeRef,
                                                                          diagram, 0, null).ToList();

            token.Context.Storage.StoreWithDependencies(shapes);

            // First throws InvalidOperationException if no IShape was created.
            IShape shape = shapes.OfType<IShape>().First();

            StorageUtility.SetInitialNamingAttributeValue(shape.Item, BpmnConverter.GetName(_element));

            //add special attributes
            StorageUtility.SetAttributeValue(shape.Item,
                                             "application/bpmn.id",
                                             System.Globalization.CultureInfo.InvariantCulture,
                                             _element.id);


            // set xor/or/and rule type depending on conditions
            if (shapeType.Equals("STX_RULE_AND"))
            {
                StorageUtility.SetAttributeValue(shape.Item,
                                                 "ATX_RULE_AND_TYPE",
                                                 System.Globalization.CultureInfo.InvariantCulture,
                                                 BpmnTypes.ToRuleType(_element));
            }
            else if (shapeType.Equals("STX_RULE_OR"))
            {
                StorageUtility.SetAttributeValue(shape.Item,
                                                 "ATX_RULE_OR_TYPE",
                                                 System.Globalization.CultureInfo.InvariantCulture,
                                                 BpmnTypes.ToRuleType(_element));
            }
            else if (shapeType.Equals("STX_RULE_XOR"))
            {
                StorageUtility.SetAttributeValue(shape.Item,
                                                 "ATX_RULE_XOR_TYPE",
                                                 System.Globalization.CultureInfo.InvariantCulture,
                                                 BpmnTypes.ToRuleType(_element));
            }

            return shape;
        }

        private string determineShapeType()
        {
            if (_element is ParallelGateway)
                return "STX_RULE_AND";

            // Complex gateways share the OR shape with inclusive gateways.
            if (_element is InclusiveGateway || _element is ComplexGateway)
                return "STX_RULE_OR";

            if (_element is ExclusiveGateway)
                return "STX_RULE_XOR";

            // An event-based gateway maps to XOR or AND by its eventGatewayType only when it
            // instantiates. For example, instantiate false with type Parallel still yields the OR
            // shape.
            if (_element is EventBasedGateway)
            {
                EventBasedGateway element = _element as EventBasedGateway;
                var gatewayType = element.eventGatewayType;
                if (element.instantiate && gatewayType == EventBasedGatewayType.Exclusive)
                    return "STX_RULE_XOR";
                if (element.instantiate && gatewayType == EventBasedGatewayType.Parallel)
                    return "STX_RULE_AND";

                return "STX_RULE_OR";
            }

            // Any other Gateway subtype ends here and is shown as OR.
            return "STX_RULE_OR";
        }
    }
}
