/*
 * Base for behaviours that run against an IContext, either one passed to the constructor or, when
 * that is null, the current context taken from the service locator on first use. The helper
 * methods let subclasses test whether that context is a storage or storage-collection context.
 */
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Services
{
	public class BehaviourBase : IBehaviour
	{
		private IContext _context;

		public BehaviourBase(IContext context)
		{
			_context = context;
		}

		public IContext Context
		{
			get
			{
				// The context is looked up only while it is still null, so a null result from the
				// service is retried on the next access.
				if (_context == null)
				{
					_context = ServiceLocator.Current.GetService<IContextService>()?.Current;
				}

				return _context;
			}
		}

		/// <summary>
		/// Resolved through the locator on every access, so nothing is cached.
		/// </summary>
		protected IUserService UserService { get => ServiceLocator.Current.GetService<IUserService>(); }

		protected bool IsStorageCollectionContext(out IStorageCollectionContext context)
		{
			context = Context as IStorageCollectionContext;
			return context != null;
		}

		protected bool IsStorageCollectionContext()
		{
			return Context is IStorageCollectionContext;
		}

		protected bool IsStorageContext(out IStorageContext context)
		{
			context = Context as IStorageContext;
			return context != null;
		}

		protected bool IsStorageContext()
		{
			return Context is IStorageContext;
		}
	}
}
