/*
 * Maps a BPMN element to the converter for its runtime type: processes to diagram converters, data
 * stores, data objects, data inputs and outputs and global tasks to item converters, and
 * activities, choreography activities, events and gateways to shape converters. Each method tests
 * the types in order, the first match wins, and null comes back for anything unsupported.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Serialization.Bpml.Reader.Converter.Settings;
using Bpmn20 = Evvitor.Base.Serialization.Bpml.Bpmn20;

namespace Evvitor.Base.Serialization.Bpml.Reader.Converter
{
    public static class ConverterFactory
    {
        /// <summary>
        /// Only a Process gets a diagram converter; the settings are passed straight through to it.
        /// </summary>
        public static IDiagramConverter CreateDiagramConverter(Bpmn20.BaseElement element, DiagramConverterSettings settings, IEventLog eventLog)
        {
            if (element is Bpmn20.Process process)
                return new ProcessConverter(process, settings, eventLog);
            return null;
        }

        public static IItemConverter CreateItemConverter(Bpmn20.BaseElement element, IEventLog eventLog)
        {
            if (element is Bpmn20.DataStore dataStore)
                return new DataStoreConverter(dataStore, eventLog);
            if (element is Bpmn20.DataObject dataObject)
                return new DataObjectConverter(dataObject, eventLog);
            // Data inputs and outputs share DataObjectConverter with data objects, so all three
            // become the same kind of item.
            if (element is Bpmn20.DataInput dataNodeInput)
                return new DataObjectConverter(dataNodeInput, eventLog);
            if (element is Bpmn20.DataOutput dataNodeOutput)
                return new DataObjectConverter(dataNodeOutput, eventLog);
            if (element is Bpmn20.GlobalTask globalTask)
                return new GlobalTaskConverter(globalTask, eventLog);
            return null;
        }

        /// <summary>
        /// Only the event converter receives the parent element; the other shape converters ignore
        /// it.
        /// </summary>
        public static IShapeConverter CreateShapeConverter(Bpmn20.BaseElement element, Bpmn20.BaseElement parent, IEventLog eventLog)
        {
            if (element is Bpmn20.Activity activity)
                return new ActivityConverter(activity, eventLog);
            if (element is Bpmn20.ChoreographyActivity choreographyActivity)
                return new ChoreographyActivityConverter(choreographyActivity, eventLog);
            if (element is Bpmn20.Event bpmnEvent)
                return new EventConverter(bpmnEvent, parent, eventLog);
            if (element is Bpmn20.Gateway gateway)
                return new GatewayConverter(gateway, eventLog);
            return null;
        }
    }
}
