namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    /// <summary>
    /// Represents a single error during an operation on an entity.
    /// </summary>
    public class OperationError
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationError" /> class.
        /// </summary>
        public OperationError()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationError" /> class.
        /// </summary>
        /// <param name="error"> The error text. </param>
        public OperationError(string error)
        {
            // Stored as given; null is accepted.
            Error = error;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets a message containing specific error information.
        /// </summary>
        /// <value> A string containing detailed information about the error. </value>
        public string Error { get; set; }

        #endregion

   
    }
}
