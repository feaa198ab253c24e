namespace Evvitor.Base.Framework.Services.OperationsService.Models
{
    /// <summary>
    /// A product instance (a server or a client application) as the operations service returns it.
    /// </summary>
    public sealed class ProductInstanceDto
    {
        public string CompanyId { get; set; }

        public string Id { get; set; }

        public string Name { get; set; }

        public string ProductEnvironmentId { get; set; }

        public string Url { get; set; }
    }
}
