/*
 * An attribute that is also IStorable and reports through CanWrite whether it may be written.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer
{
    public interface IAutoAttribute : IAttribute, IStorable
    {
        bool CanWrite { get; }
    }
}
