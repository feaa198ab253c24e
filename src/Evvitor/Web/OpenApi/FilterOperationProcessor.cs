/*
 * Sorts operations into the public or the internal OpenAPI document by an internal-API tag, which
 * it strips from each operation.
 */
using NSwag;
using NSwag.Generation.Processors;
using NSwag.Generation.Processors.Contexts;

namespace Evvitor.Web.OpenApi
{
    /// <summary>
    /// Splits operations between a public and an internal document using the "MinofenInternalApi"
    /// tag.
    /// </summary>
    public class FilterOperationProcessor : IOperationProcessor
    {
        private readonly bool _isPublic;

        public FilterOperationProcessor(bool isPublic)
        {

            _isPublic = isPublic;
        }

        public bool Process(OperationProcessorContext context)
        {
            // Remove tells whether the tag was there; for example, a tagged operation returns
            // false when public and true when internal.
            var remove = context.OperationDescription.Operation.Tags.Remove("MinofenInternalApi");

            if (_isPublic && remove)
                return false;
            if (!_isPublic && !remove)
                return false;
            return true;
        }
    }
}
