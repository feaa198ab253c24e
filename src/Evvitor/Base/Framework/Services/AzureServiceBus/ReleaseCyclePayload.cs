/*
 * Mutable record carrying three string properties, compared by value for equality.
 */
namespace Evvitor.Base.Framework.Services.AzureServiceBus
{
    public record ReleaseCyclePayload
    {
        public string ContainerId { get; set; }
        public string Type { get; set; }
        public string VersionId { get; set; }
    }
}
