/*
 * Rendered shapes that control diagram areas. IGroupShape's single area and group name are marked
 * Obsolete, so any use of them raises a compiler warning. IGroupShape2 adds the array forms, which
 * callers reach only through a type check for IGroupShape2.
 */
using System;
using System.Drawing;

using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Canvas;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration
{
	public interface IGroupShape : IRenderedShape
	{
		[Obsolete( "Use IGroupShape2.ControlledAreas instead!" )]
		RectangleF ControlledArea { get; }

		[Obsolete( "Use IGroupShape2.ControlledGroupNames instead!" )]
		string ControlledGroupName { get; }

		string[] GroupNames { get; }
	}

	public interface IGroupShape2 : IGroupShape
	{
		RectangleF[] ControlledAreas { get; }
		string[] ControlledGroupNames { get; }
	}
}
