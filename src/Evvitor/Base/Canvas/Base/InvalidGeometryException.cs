using System;

namespace Evvitor.Base.Canvas.Base
{
    /// <summary>
    /// Thrown when the geometry description of a shape type holds an unknown or malformed command.
    /// </summary>
    [Serializable]
    public class InvalidGeometryException : Exception
    {
        public InvalidGeometryException(string message)
            : base(message)
        {
        }
    }
}
