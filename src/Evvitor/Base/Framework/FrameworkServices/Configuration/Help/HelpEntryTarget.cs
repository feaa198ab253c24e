/*
 * Four targets for a help entry; Default is value zero, so an unset field reads Default.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Help
{
    public enum HelpEntryTarget
    {
        Default,
        Overlay,
        Embedded,
        Docked
    }
}
