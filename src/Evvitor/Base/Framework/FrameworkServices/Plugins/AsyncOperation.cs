using System;
using System.Threading;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Plugins
{
    /// <summary>
	/// Provides a framework wrapper around processes that will not otherwise block the calling thread.
	/// </summary>
	internal sealed class AsyncOperation : IAsyncOperation, IAsyncResult
	{
		#region Private fields

		private readonly AsyncCallback _asyncCallback;
		private Exception _catchedException;
		private readonly ManualResetEvent _event;
		private readonly Thread _worker;

		#endregion

		#region Constructors

		/// <summary>
		/// Creates a new AsyncOperation object with the specified asynchronous calling method, object state, and misc properties.
		/// </summary>
		/// <param name="asyncCallback">AsyncCallback delegate that references the method to invoke when the operation is complete.</param>
		/// <param name="asyncState">Object state to store in the AsyncState member.</param>
		/// <param name="threadStarter">The starting point for the operation being executed on a separate thread</param>
		/// <param name="name">The name of this thread</param>
		internal AsyncOperation(AsyncCallback asyncCallback, object asyncState, ThreadStart threadStarter, string name)
		{
			// The caller's user and role are captured here, on the creating thread, because the
			// worker thread does not share its service registrations.
			var userService = ServiceLocator.Current.GetService<IUserService>();
			var contextService = ServiceLocator.Current.GetService<IContextService>();
			var currentRole = contextService.CurrentRole;
			var currentUserName = userService?.CurrentUserName;
			var currentUserEntity = userService?.CurrentUserEntity;
			_catchedException = null;
			_asyncCallback = asyncCallback;
			AsyncState = asyncState;
			_event = new ManualResetEvent(false);
			_worker = ThreadManager.CreateThread(ThreadManager.RelationFlags.ChildUsesOwnTransaction, () =>
			{
				using (ThreadManager.CreateCurrentThreadContext())
				{
				// Fixed services are registered only when the state is an IContext, so the
				// operation runs as the caller against that context.
				if (AsyncState != null && AsyncState is IContext)
				{
					ServiceLocator.Current.RegisterInstance<IUserService>(new FixedUserService(currentUserName, currentUserEntity));
					ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(AsyncState as IContext,()=>currentRole));
					}											
				try
				{
					threadStarter();
				}
				catch (ThreadAbortException) { }
				catch (Exception ex)
				{
					_catchedException = ex;
				}
				finally
				{
					// The event is set before the callback runs, so a callback that checks
					// IsCompleted sees true.
					_event.Set();
					if (_asyncCallback != null)
						_asyncCallback(this);
				}
				}
			}, name, 0);
		}

		#endregion

		#region IAsyncResult implementation

		/// <summary>
		/// Gets the object state object that was passed to the method called when the asynchronous operation was started. The object state is useful for keeping state information about the asynchronous method and is accessible by the code that starts the asynchronous operation and the code that ends the asynchronous operation.
		/// </summary>
		public object AsyncState { get; }

		/// <summary>
		/// Gets a System.Threading.WaitHandle that is used to wait for an asynchronous operation to complete.
		/// </summary>
		public WaitHandle AsyncWaitHandle => _event;

		/// <summary>
		/// Gets a value that indicates whether the asynchronous operation completed synchronously.
		/// </summary>
		public bool CompletedSynchronously => false;

		/// <summary>
		/// Gets a value that indicates whether the asynchronous operation has been completed.
		/// </summary>
		public bool IsCompleted => AsyncWaitHandle.WaitOne(0);

		#endregion

		#region IAsyncCommand implementation

		/// <summary>
		/// Request a cancellation for an async command. This will abort the thread.
		/// </summary>
		public void Abort()
		{
			_worker.Abort();
		}

		#endregion

		#region Other methods

		internal void Start()
		{
			_worker.Start();
		}

		internal void ThrowCatchedException()
		{
			if (_catchedException != null)
			{
				// Rethrowing this way replaces the worker's original stack trace.
				throw _catchedException;
			}
		}	
		#endregion
	}
}
