/*
 * Change tracking through an IsChanged query and a Reset method.
 */
namespace Evvitor.Base.Framework
{
    public interface IObjectChanged
    {
        bool IsChanged();

        void Reset();
    }
}
