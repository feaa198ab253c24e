using System.Text.RegularExpressions;
namespace Evvitor.Base.RegularExpressions
{
/// <summary>Finds matching xml processing instructions.</summary>
public class SvgXmlProcInstrRegex : System.Text.RegularExpressions.Regex {
    /// <summary>Constructs a SvgXmlProcInstrRegex using the default rules.</summary>
    public SvgXmlProcInstrRegex()
        : base("<\\?xml[^?]+\\?>",
               System.Text.RegularExpressions.RegexOptions.IgnoreCase,
               System.Text.RegularExpressions.Regex.InfiniteMatchTimeout) {}
	/// <summary>Constructs a SvgXmlProcInstrRegex using the provided match timeout.</summary>
    public SvgXmlProcInstrRegex(System.TimeSpan timeout)
        : base("<\\?xml[^?]+\\?>",
               System.Text.RegularExpressions.RegexOptions.IgnoreCase,
               timeout) {}
    }}
