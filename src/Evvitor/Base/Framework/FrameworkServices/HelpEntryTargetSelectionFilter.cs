using Evvitor.Base.Framework.FrameworkServices.Configuration.Help;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <summary>
    /// Defines the <see cref="HelpEntryTargetSelectionFilter" />
    /// </summary>
    public class HelpEntryTargetSelectionFilter : EnumSelectionFilter<HelpEntryTarget>
    {
    }
}
