// Stands in for CssCompressor of YUICompressor.NET (namespace Yahoo.Yui.Compressor), which no registry serves:
// minifies through NUglify and, like the original, throws when the style sheet does not parse.
using System;
using System.Linq;
using NUglify;

namespace Yahoo.Yui.Compressor
{
    public class CssCompressor
    {
        public string Compress(string source)
        {
            var result = Uglify.Css(source);
            if (result.HasErrors)
                throw new InvalidOperationException(string.Join(Environment.NewLine, result.Errors.Select(e => e.ToString())));
            return result.Code;
        }
    }
}
