/*
 * Minifies JavaScript with the YUI compressor as UTF-8, and returns the input unchanged whenever
 * compression throws.
 */
using System.Text;
using Yahoo.Yui.Compressor;
using System;
namespace Evvitor.Web.PluginMangement.Parser
{
    public class JSMinifyParser : IFileParser
    {
        public string Parse(string s)
        {
            try
            {
                return new JavaScriptCompressor() { Encoding = Encoding.UTF8 }.Compress(s);
            }
            catch (Exception)
            {
                return s;
            }
        }
    }
}
