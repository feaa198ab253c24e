/*
 * Runs a caller-supplied action when disposed, so a using block can restore state on exit.
 */
using System;

namespace Evvitor.Base.Framework
{
    public class ResetScope : IDisposable
    {
        protected internal Action _reset;
        public ResetScope(Action reset = null)
        {
            _reset = reset;
        }
        protected internal ResetScope() { }

        #region IDisposable Members

        public void Dispose()
        {
            // _reset is not cleared, so each Dispose call runs the action again.
            if (_reset != null)
            {
                _reset();
            }
        }
        #endregion
    }
}
