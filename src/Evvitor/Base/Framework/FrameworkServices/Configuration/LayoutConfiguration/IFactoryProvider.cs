/*
 * Returns a MethodInfo chosen for each diagram, alongside the GetHash it inherits from
 * IDiagramHash.
 */
using System.Reflection;

using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Canvas;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration
{
	public interface IFactoryProvider : IDiagramHash
	{
		MethodInfo GetFactoryMethod( IDiagram diagram );
	}
}
