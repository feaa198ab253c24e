/*
 * Minifies CSS text with a new YUI compressor instance on each call.
 */
using Yahoo.Yui.Compressor;

namespace Evvitor.Web.PluginMangement.Parser
{
    public class CSSMinifyParser : IFileParser
    {
        public string Parse(string s)
        {
            return new CssCompressor().Compress(s);
        }
    }
}
