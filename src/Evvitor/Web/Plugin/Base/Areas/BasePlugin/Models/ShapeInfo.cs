namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models
{
    /// <summary>
    /// The client information of one diagram shape, keyed by shape in <see cref="DiagramOptions.ShapeInfos"/>.
    /// No member of it is read or written in the parts, so it carries none.
    /// </summary>
    public class ShapeInfo
    {
    }
}
