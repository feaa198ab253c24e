/*
 * Holds a named position under a parent entity, with Depth starting at 1.
 */
namespace Evvitor.Base.Framework
{
    public class Hierarchy
    {
        public string Name { get; set; }

        public IEntity Parent { get; set; }

        public int Depth { get; set; } = 1;
    }
}
