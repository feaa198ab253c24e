/*
 * An entity that adds a settable name.
 */
namespace Evvitor.Base.Framework
{
    public interface INamedEntity : IEntity, IStorable
    {
        string Name { get; set; }
    }
}
