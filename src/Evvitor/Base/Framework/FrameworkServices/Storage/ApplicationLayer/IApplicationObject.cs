/*
 * Object that holds a settable reference to its ApplicationLayerStorage.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer
{
    public interface IApplicationObject
    {
        ApplicationLayerStorage Storage { get; set; }
    }
}
