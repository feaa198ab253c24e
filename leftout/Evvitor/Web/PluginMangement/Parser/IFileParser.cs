/*
 * Declares a single-method contract that maps one input string to an output string.
 */
namespace Evvitor.Web.PluginMangement.Parser
{
    public interface IFileParser
    {
        string Parse(string s);
    }
}
