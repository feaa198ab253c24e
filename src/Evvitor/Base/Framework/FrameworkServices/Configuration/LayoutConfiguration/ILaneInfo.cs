/*
 * One lane, with its name, its IEntity members and default and supplemental flags.
 * RepresentativeFor tests a set of entities against the lane, and CreateAttributeDisplays acts on
 * a shape.
 */
using System.Collections.Generic;

using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Canvas;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration
{
	public interface ILaneInfo
	{
		IEnumerable<IEntity> Entities { get; }
		bool IsDefault { get; }
		bool IsSupplementalLane { get; }
		string Name { get; }

		void CreateAttributeDisplays( IShape shape );
		bool RepresentativeFor( IEnumerable<IEntity> entities );
	}
}
