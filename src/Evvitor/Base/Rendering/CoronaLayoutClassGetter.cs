/*
 * Delegate mapping a connection shape to an integer layout class.
 */
using Evvitor.Base.Framework;

namespace Evvitor.Base.Rendering
{
    public delegate int CoronaLayoutClassGetter(IShape connectionShape);
}
