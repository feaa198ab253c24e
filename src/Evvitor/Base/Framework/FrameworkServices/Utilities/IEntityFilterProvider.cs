using System.Globalization;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    /// <summary>
    /// Decides whether an entity passes a configured filter (an <see cref="EntityFilterProvider"/> read from XML).
    /// </summary>
    public interface IEntityFilterProvider
    {
        bool IsMatch(IEntity entity);

        bool IsMatch(IEntity entity, CultureInfo culture);

        bool IsMatch(IEntity entity, CultureInfo culture, IEntity containerEntity);
    }
}
