using System;
using System.Threading;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    /// <summary>
    /// An import or export running in the background: the plugin that started it and the plugin's
    /// own operation, which the waiting, completion and abort calls go to.
    /// </summary>
    public class AsyncOperationContext<TStarter> : IAsyncOperation
    {
        private readonly Action _finished;
        private int _isFinished;

        public AsyncOperationContext(TStarter operationStarter, IAsyncOperation asyncOperation, Action finished = null)
        {
            OperationStarter = operationStarter;
            AsyncOperation = asyncOperation;
            _finished = finished;
        }

        public IAsyncOperation AsyncOperation { get; }

        public object AsyncState => AsyncOperation?.AsyncState;

        public WaitHandle AsyncWaitHandle => AsyncOperation?.AsyncWaitHandle;

        public bool CompletedSynchronously => AsyncOperation?.CompletedSynchronously ?? false;

        public bool IsCompleted => AsyncOperation?.IsCompleted ?? true;

        public TStarter OperationStarter { get; }

        public void Abort()
        {
            AsyncOperation?.Abort();
        }

        /// <summary>
        /// Runs the action given for the end of the operation, once however often it is called.
        /// </summary>
        public void FinishOperation()
        {
            if (Interlocked.Exchange(ref _isFinished, 1) == 0)
            {
                _finished?.Invoke();
            }
        }
    }
}
