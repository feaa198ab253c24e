/*
 * Holds a single settable flag, HooksDisabled, for application-layer storage.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer
{
    public class ApplicationLayerStorageSettings
    {
        public bool HooksDisabled { get; set; }
    }
}
