/*
 * Result shape pairing a boolean CanConsolidate flag with a string Id.
 */
using NSwag;
using NSwag.Generation.Processors.Contexts;
using NSwag.Generation.Processors;

namespace Evvitor.Web.Models
{
    public class CanConsolidateResult
    {
        public bool CanConsolidate { get; set; }

        public string Id { get; set; }
    }
}
