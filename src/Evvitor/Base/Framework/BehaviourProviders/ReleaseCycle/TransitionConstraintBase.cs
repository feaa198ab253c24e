/*
 * Base for release-cycle transition constraints. Evaluate first lets a subclass swap in a
 * different entity through ResolveEntity, then asks the abstract IsMatched for the verdict and the
 * message.
 */
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Configuration;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle
{
	public abstract class TransitionConstraintBase
	{
		#region TransitionConstraintBase members

		#region Protected methods

		protected abstract bool IsMatched(ReleaseCycleTransition transition, IEntity entity, IUser user, out string message);

		/// <summary>
		/// The default keeps the given entity; override it to check a related entity instead.
		/// </summary>
		protected virtual IEntity ResolveEntity(IContext context, IEntity entity)
		{
			return entity;
		}

		#endregion Protected methods

		#region Public methods

		public bool Evaluate(IContext context, ReleaseCycleTransition transition, IEntity entity, IUser user, out string message)
		{
			message = null;
			return IsMatched(transition, ResolveEntity(context, entity), user, out message);
		}

		#endregion Public methods

		#endregion TransitionConstraintBase members
	}
}
