/*
 * A serializable exception that adds no fields or behavior, only the four standard Exception
 * constructors passing message and inner exception to the base.
 */
#region

using System;
using System.Runtime.Serialization;

#endregion

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration
{
    /// <summary>
    /// Base-class serialization suffices because the type holds no extra state.
    /// </summary>
    [Serializable]
    public class WrongMethodException : Exception
    {
        /// <inheritdoc />
        public WrongMethodException()
        {
        }

        /// <inheritdoc />
        public WrongMethodException(string message) : base(message)
        {
        }

        /// <inheritdoc />
        public WrongMethodException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <inheritdoc />
        protected WrongMethodException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
