/*
 * Base plugin contract: a plugin supplies its default settings as a string.
 */
namespace Evvitor.Base.Framework
{
    public interface IPlugin
    {
        string GetDefaultSettings();
    }
}
