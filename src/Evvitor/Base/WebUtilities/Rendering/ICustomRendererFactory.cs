/*
 * Creates a custom renderer for a diagram; the options are passed by ref, so an implementation may
 * replace the dictionary.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using Evvitor.Base.Framework;

namespace Evvitor.Base.WebUtilities.Rendering
{
    public interface ICustomRendererFactory
    {
        object CreateCustomRenderer(IDiagram diagram, ref SortedDictionary<string, object> options);
    }
}
