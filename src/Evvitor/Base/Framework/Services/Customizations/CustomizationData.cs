/*
 * Holds an optional sort order for a customization entry.
 */
namespace Evvitor.Base.Framework.Services.Customizations
{
    public class CustomizationData
    {
        public int? SortOrder { get; set; }
    }
}
