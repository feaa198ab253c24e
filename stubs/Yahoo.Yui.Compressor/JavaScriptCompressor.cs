// Stands in for JavaScriptCompressor of YUICompressor.NET (namespace Yahoo.Yui.Compressor), which no registry serves:
// minifies through NUglify and, like the original, throws when the script does not parse.
using System;
using System.Linq;
using System.Text;
using NUglify;

namespace Yahoo.Yui.Compressor
{
    public class JavaScriptCompressor
    {
        public Encoding Encoding { get; set; } = Encoding.UTF8;

        public string Compress(string source)
        {
            var result = Uglify.Js(source);
            if (result.HasErrors)
                throw new InvalidOperationException(string.Join(Environment.NewLine, result.Errors.Select(e => e.ToString())));
            return result.Code;
        }
    }
}
