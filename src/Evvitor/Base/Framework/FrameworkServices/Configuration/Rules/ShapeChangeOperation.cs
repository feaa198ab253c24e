/*
 * Deactivate, which is zero, or ChangeType, as a change applied to a shape.
 */
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
	public enum ShapeChangeOperation
	{
		Deactivate,
		ChangeType
    }
}
