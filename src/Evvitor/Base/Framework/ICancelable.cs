/*
 * Exposes a read-only Cancel flag for the code doing the work to check.
 */
namespace Evvitor.Base.Framework
{
    public interface ICancelable
    {
        bool Cancel { get; }
    }
}
