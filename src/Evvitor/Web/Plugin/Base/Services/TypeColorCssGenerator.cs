using Evvitor.Base.WebUtilities;
using Evvitor.Base.Framework.Services;
using System.Linq;
using System.Text;

namespace Evvitor.Web.Plugin.Base.Services
{
    /// <summary>
    /// Emits one rule per element type that has a type color, named after the element type, e.g.
    /// ".typecolor-OT_FUNC { border-color: #3366cc; }", so elements can be marked by the color of
    /// their type.
    /// </summary>
    public class TypeColorCssGenerator : Evvitor.Web.Interfaces.ICssGenerator
    {
        public TypeColorCssGenerator(int sequence)
        {
            Sequence = sequence;
        }

        public int Sequence { get; }

        public string ServiceName
        {
            get { return "Type Color CSS Generator"; }
        }

        public string GetCss(StorageContext context, LegacyProperties properties)
        {
            StringBuilder css = new StringBuilder();

            // The system administration application has no storage, so no element types to color.
            if (context?.Storage == null)
            {
                return css.ToString();
            }

            // An element type used by several facets gets a single rule.
            var elementTypes = context.Rules.Facets.Values
                .SelectMany(f => f.Type.OrderedElementTypes)
                .Where(t => !string.IsNullOrWhiteSpace(t.TypeColor))
                .GroupBy(t => t.Name)
                .Select(g => g.First());

            foreach (var elementType in elementTypes)
            {
                css.AppendFormat(".typecolor-{0} {1} border-color: {2}; {3}", elementType.Name, "{", elementType.TypeColor, "}");
            }

            return css.ToString();
        }
    }
}
