/*
 * Minifies JavaScript with the YUI compressor using UTF-8 encoding, and hands back the input
 * unchanged if compression throws.
 */
using System;
using System.Text;
using Yahoo.Yui.Compressor;

namespace Evvitor.Web.PluginManagement.Parser
{
    public class JSMinifyParser : IFileParser
    {
        public string Parse(string s)
        {
            try
            {
                return new JavaScriptCompressor() { Encoding = Encoding.UTF8 }.Compress(s);
            }
            catch (Exception) { return s; }
        }
    }
}
