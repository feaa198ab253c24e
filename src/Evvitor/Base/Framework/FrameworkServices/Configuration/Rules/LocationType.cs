/*
 * Five location kinds; Menu is zero.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
    public enum LocationType
    {
        Menu,
        Search,
        Dialog,
        TileConfig,
        Navigation
    }
}
