using System;

namespace Evvitor.Base.RegularExpressions
{
    /// <summary>
    /// Represents an email address.
    /// </summary>
    public class EmailAddress : System.Text.RegularExpressions.Regex
    {
        /// <summary>
        /// Initializes a new instance of the Evvitor.Base.RegularExpressions.EmailAddress class.
        /// </summary>
        public EmailAddress() :
                base(@"^(?("")("".+?""@)|(([0-9A-Z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9A-Z])@))(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9A-Z][-\w]*[0-9A-Z]\.)+[A-Z]{2,6}))$",
                    (System.Text.RegularExpressions.RegexOptions.Multiline | (System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase)))
        {
            this.internalMatchTimeout = System.TimeSpan.FromTicks(-10000L);
        }

        /// <summary>
        /// Initializes a new instance of the Evvitor.Base.RegularExpressions.EmailAddress class, using the specified time-out interval.
        /// </summary>
        /// <param name="timeout">
        /// A  System.TimeSpan representing the time out interval for this operation. Specify System.Text.RegularExpressions.Regex.InfiniteMatchTimeout
        /// to indicate that the method should not time out.
        /// </param>
        public EmailAddress(TimeSpan timeout) : 
                this()
        {
            System.Text.RegularExpressions.Regex.ValidateMatchTimeout(timeout);
            this.internalMatchTimeout = timeout;
        }
    }
}
