/*
 * Flags Default 1, Toolbar 2 and All 4, which combine with |; for example, Default | Toolbar is 3.
 */
using System;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
	[Flags]
	public enum RefreshModes
	{
		Default		= 1 << 0,
		Toolbar		= 1 << 1,
		All			= 1 << 2,
	}
}
