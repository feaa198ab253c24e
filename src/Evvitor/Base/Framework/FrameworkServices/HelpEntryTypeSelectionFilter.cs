using Evvitor.Base.Framework.FrameworkServices.Configuration.Help;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <summary>
    /// Defines the <see cref="HelpEntryTypeSelectionFilter" />
    /// </summary>
    public class HelpEntryTypeSelectionFilter : EnumSelectionFilter<HelpEntryType>
    {
    }
}
