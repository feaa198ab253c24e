using System;
using System.Runtime.Serialization;
namespace Evvitor.Service.UniqueIdClient
{
    /// <summary>
    /// Reply of the unique id service, read from its JSON by the data contract names.
    /// </summary>
    [DataContract]
    public class UniqueIdResult
    {
        [DataMember(Name = "format")]
        public string Format { get; set; }

        [DataMember(Name = "requestId")]
        public Guid RequestId { get; set; }

        [DataMember(Name = "uniqueId")]
        public string UniqueId { get; set; }
    }
}
