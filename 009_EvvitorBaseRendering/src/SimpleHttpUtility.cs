using System.Text;

namespace Evvitor.Base.Rendering
{
    /// <summary>
    /// HTML encoding for attribute values written into the SVG output, without System.Web.
    /// </summary>
    public static class SimpleHttpUtility
    {
        /// <summary>
        /// Encodes the characters that end or break a quoted attribute value: &amp;, &lt;, " and '.
        /// </summary>
        public static string HtmlAttributeEncode(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var result = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                switch (c)
                {
                    case '&':
                        result.Append("&amp;");
                        break;
                    case '<':
                        result.Append("&lt;");
                        break;
                    case '"':
                        result.Append("&quot;");
                        break;
                    case '\'':
                        result.Append("&#39;");
                        break;
                    default:
                        result.Append(c);
                        break;
                }
            }

            return result.ToString();
        }
    }
}
