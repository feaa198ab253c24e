/*
 * Compresses CSS text with the YUI CssCompressor and returns the minified result.
 */
using Yahoo.Yui.Compressor;

namespace Evvitor.Web.PluginManagement.Parser
{
    public class CSSMinifyParser : IFileParser
    {
        public string Parse(string s)
        {
            CssCompressor cssCompressor = new CssCompressor();
            return cssCompressor.Compress(s);
        }
    }
}
