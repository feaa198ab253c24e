namespace Evvitor.Base.Framework.Services.OperationsService.Models
{
    /// <summary>
    /// A product known to the operations service; its id is the server product id that servers
    /// are looked up by.
    /// </summary>
    public sealed class ProductDto
    {
        /// <summary>
        /// Gets or sets the id of the product.
        /// </summary>
        public string Id { get; set; }
    }
}
