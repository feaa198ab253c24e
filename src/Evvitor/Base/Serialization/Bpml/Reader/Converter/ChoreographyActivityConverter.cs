/*
 * Stands in as the shape converter for BPMN choreography activities, keeping the element and event
 * log, but its Convert yields no shape, so callers always receive null for these elements.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Bpmn20 = Evvitor.Base.Serialization.Bpml.Bpmn20;

namespace Evvitor.Base.Serialization.Bpml.Reader.Converter
{
    internal class ChoreographyActivityConverter : IShapeConverter
    {

        private readonly Bpmn20.ChoreographyActivity _element;


        public ChoreographyActivityConverter(Bpmn20.ChoreographyActivity element, IEventLog eventLog)
        {
            _element = element;
            EventLog = eventLog;
        }


        protected IEventLog EventLog { get; set; }


        public IShape Convert(ContextToken token, IDiagram diagram)
        {
            return null;
        }
    }
}
