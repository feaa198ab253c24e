namespace Evvitor.Base.Framework.Services.OperationsService.Models
{
    /// <summary>
    /// A product instance as the operations service returns it: a tenant's instance, or a server
    /// of a server product with the URL it is reached at.
    /// </summary>
    public sealed class ProductInstanceDto
    {
        /// <summary>
        /// Gets or sets the company the instance belongs to.
        /// </summary>
        public string CompanyId { get; set; }

        /// <summary>
        /// Gets or sets the id of the instance.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the display name of the instance.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the product environment the instance runs in.
        /// </summary>
        public string ProductEnvironmentId { get; set; }

        /// <summary>
        /// Gets or sets the address the instance is reached at.
        /// </summary>
        public string Url { get; set; }
    }
}
