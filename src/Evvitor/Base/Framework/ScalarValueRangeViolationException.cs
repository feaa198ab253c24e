using System;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Thrown when a scalar attribute value lies outside the range its attribute type allows.
    /// </summary>
    [Serializable]
    public class ScalarValueRangeViolationException : ApplicationException
    {
        public ScalarValueRangeViolationException(string message)
            : base(message)
        {
        }
    }
}
