namespace Evvitor.Base.Framework
{
    /// <summary>Connection and connected pair</summary>
    public record ConnectionAndConnected<T>
    {
        #region Public Constructors

        /// <summary>Initializes a new instance of the class</summary>
        public ConnectionAndConnected()
        {
        }

        /// <summary>Initializes a new instance of the class with the specified parameter</summary>
        /// <param name="connection">The connection parameter</param>
        /// <param name="connected">The connected parameter</param>
        public ConnectionAndConnected(T connection, T connected)
            : this()
        {
            // Only the constructors assign these, because the setters are private; the
            // parameterless constructor leaves both at default(T), which is null for reference
            // types.
            Connection = connection;
            // Record equality compares both properties, so a pair with connection and connected
            // swapped is not equal.
            Connected = connected;
        }

        #endregion Public Constructors

        #region Public Properties

        /// <summary>Gets the value of the conn</summary>
        public T Connection { get; private set; }

        /// <summary>Gets the value of the cond</summary>
        public T Connected { get; private set; }

        #endregion Public Properties
    }
}
