/*
 * Include is zero; Exclude and Any follow as 1 and 2.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
    public enum FilterMode
    {
        Include,
        Exclude,
        Any
    }
}
