using System;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Defines common methods and properties for all asynchronous operations.
    /// </summary>
    /// <seealso cref="System.IAsyncResult" />
    public interface IAsyncOperation : IAsyncResult
    {
        /// <summary>
        /// Aborts this instance.
        /// </summary>
        void Abort();
    }
}
