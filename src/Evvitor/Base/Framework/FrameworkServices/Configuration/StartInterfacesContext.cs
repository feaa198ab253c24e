/*
 * Narrows the base displayed-interfaces context to start shapes, meaning shapes with no source
 * shape that is a structure connection, and reports the context as read-only for every proxy.
 */
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    public class StartInterfacesContext : DisplayedInterfacesContext
    {
        protected override bool FilterShape(ContextToken token, IShape shape, IItem contextItem)
        {
            return base.FilterShape(token, shape, contextItem) && IsStartShape(shape);
        }
        protected override bool IsReadOnlyInternal(ContextToken token, ProxyBase contextProxy)
        {
            return true;
        }
        /// <summary>
        /// A shape with no source shapes at all also counts as a start shape.
        /// </summary>
        private bool IsStartShape(IShape shape) => !shape.GetSourceShapes().Any(x => x.IsStructureConnection());

    }
}
