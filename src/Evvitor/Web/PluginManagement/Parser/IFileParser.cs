/*
 * Contract for turning one text input into a transformed text output.
 */
namespace Evvitor.Web.PluginManagement.Parser
{
    public interface IFileParser
    {
        string Parse(string s);
    }
}
