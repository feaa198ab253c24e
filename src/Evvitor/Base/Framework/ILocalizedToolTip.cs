/*
 * Gives the text keys for a tooltip's header and its body.
 */
namespace Evvitor.Base.Framework
{
    public interface ILocalizedToolTip
    {
        string ToolTipHeaderKey { get; }

        string ToolTipKey { get; }
    }
}
