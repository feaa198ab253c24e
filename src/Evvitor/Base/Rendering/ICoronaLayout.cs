using System;

namespace Evvitor.Base.Rendering
{
    /// <summary>
    /// One corona layout run, applied step by step and disposed when finished.
    /// </summary>
    public interface ICoronaLayout : IDisposable
    {
        /// <summary>
        /// Apply next layout step for the current diagram of layout.
        /// </summary>
        /// <param name="needsFullLayout">set to true if after this call IsChangeComplete returns true.</param>
        void Apply(bool needsFullLayout);
    }
}
