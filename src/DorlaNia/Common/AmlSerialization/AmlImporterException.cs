using System;

namespace DorlaNia.Common.AmlSerialization
{
    /// <summary>
    /// Thrown by the AML import, or wrapping whatever ended it, so callers find the cause in
    /// CatchedException.
    /// </summary>
    [Serializable]
    public class AmlImporterException : Exception
    {
        public AmlImporterException(string message)
            : base(message)
        {
        }

        public AmlImporterException(Exception innerException)
            : base(innerException?.Message, innerException)
        {
        }
    }
}
