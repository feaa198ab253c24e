using System;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Defines an <see cref="System.IDisposable"/> with an <see cref="System.EventHandler{T}"/> that can be used to release logic chain
    /// linked with the object before the object itself is disposed.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public interface IDisposable<T> : IDisposable
    {
        /// <summary>
        /// Raised at the beginning of the <see cref="System.IDisposable.Dispose()"/> method.
        /// </summary>
        event EventHandler<T> Disposing;
    }
}
