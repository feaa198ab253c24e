using System;

namespace Evvitor.Base.Serialization.Bpml.Bpmn.Models.Definitions.ExtensionElements
{
    /// <summary>
    /// Raised when a BPMN import or export run fails; the cause is kept as the inner exception.
    /// </summary>
    public class BpmnSerializationException : Exception
    {
        public BpmnSerializationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
