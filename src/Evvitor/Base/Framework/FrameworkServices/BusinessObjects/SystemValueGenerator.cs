namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    using System;
    using System.Linq;

    using Evvitor.Base.Framework.FrameworkServices.Storage;
    using Evvitor.Base.Framework.Method;

    /// <summary>
    /// Represents the combination of a value generation method and an associated trigger. In addition, it provides the key user interface information in the data model
    /// to properly display an associated attribute in tools or in the website. This class is sealed and cannot be inherited.
    /// </summary>
    internal sealed class SystemValueGenerator
    {
        #region // Constructors

        /// <summary>
        /// Constructor to create a new instance of type <see cref="SystemValueGenerator" /> class.
        /// </summary>
        internal SystemValueGenerator(bool isOnCreate, bool isOnChange, GenerationType type)
        {
            this.IsOnCreate = isOnCreate;
            this.IsOnChange = isOnChange;
            this.Type = type;
        }

        #endregion // Constructors

        #region // Public Properties

        /// <summary>
        /// Gets an indicator whether the value is generated on change or not.
        /// </summary>
        internal bool IsOnChange { get; private set; }

        /// <summary>
        /// Gets an indicator whether the value is generated on creation or not.
        /// </summary>
        internal bool IsOnCreate { get; private set; }

        /// <summary>
        /// Gets the generation type.
        /// </summary>
        internal GenerationType Type { get; private set; }

        #endregion // Public Properties

        #region // Public Methods

        /// <summary>
        /// Tries to generate a value for the current generation type.
        /// </summary>
        /// <param name="isCreation">An indicator whether it is creation or not.</param>
        /// <param name="isChange">An indicator whether it is change or not.</param>
        /// <returns>
        /// The return value is the generated value or null when nothing was generated.
        /// </returns>
        internal object GenerateValue(bool isCreation, bool isChange)
        {
            // Only generate the value when this context is correct.
            if ((isCreation && this.IsOnCreate) || (isChange && this.IsOnChange))
            {
                // Try to generate the value.
                switch (this.Type)
                {
                    // System.Web is looked up by reflection among the loaded assemblies, so this
                    // file needs no reference to it.
                    case GenerationType.CurrentUserName:
                        // Get System.Web!
                        var webAssembly = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.FullName.StartsWith("System.Web,")).FirstOrDefault();

                        if (webAssembly != null)
                        {
                            var type = webAssembly.GetType("System.Web.HttpContext");
                            var current = type.GetProperty("Current");
                            // HttpContext.Current is null outside a web request, and the user name
                            // of the process is used instead.
                            var value = current.GetValue(null, null);

                            if (value != null)
                            {
                                // When User or Identity is null during a request, the user name of the process is used.
                                // The name it finds may be null.
                                var user = value.GetType().GetProperty("User").GetValue(value, null);
                                var identity = user == null ? null : user.GetType().GetProperty("Identity").GetValue(user, null);

                                if (identity != null)
                                {
                                    var userName = identity.GetType().GetProperty("Name").GetValue(identity, null);

                                    return userName;
                                }
                            }
                        }

                        return Environment.UserName;

                    case GenerationType.CurrentDateTime:
                        // The time is always given in UTC.
                        return DateTime.UtcNow;
                }
            }

            // Return null when not generation is done.
            return null;
        }

        #endregion // Public Methods
    }
}
