/*
 * Kinds of help entry content; Text is zero and so is the default value.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Help
{
    public enum HelpEntryType
    {
        Text,
        Video,
        Image
    }
}
