/*
 * Web hook definition in which every field is a free string except the Activated flag.
 */
namespace Evvitor.Web.Models
{
    public class WebHookModel
    {
        /// <summary>
        /// Starts true, so a hook is active unless the input sets it to false.
        /// </summary>
        public bool Activated { get; set; } = true;
        public string DataToSend { get; set; }
        public string Event { get; set; }
        public string EventVersion { get; set; }
        public string Facet { get; set; }
        public string Format { get; set; }
        public string Headers { get; set; }
        public string Method { get; set; }
        public string Name { get; set; }
        public string State { get; set; }
        public string Type { get; set; }
        public string Url { get; set; }
    }
}
