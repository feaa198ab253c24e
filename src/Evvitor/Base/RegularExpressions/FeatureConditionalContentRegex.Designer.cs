using System;

namespace Evvitor.Base.RegularExpressions
{
    /// <summary>
    /// Represents the feature conditional content regular expression.
    /// </summary>
    public class FeatureConditionalContentRegex : System.Text.RegularExpressions.Regex
    {
        /// <summary>
        /// Initializes a new instance of this class.
        /// </summary>
        public FeatureConditionalContentRegex() :
                base("\\[Feature:(?<id>.+?):\'(?<content>.*)\'\\]",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase)
        {
            this.internalMatchTimeout = System.TimeSpan.FromTicks(-10000L);
        }

        /// <summary>
        /// Initializes a new instance of the Evvitor.Base.RegularExpressions.FeatureConditionalContentRegex class, using the specified time-out interval.
        /// </summary>
        /// <param name="timeout">
        /// A  System.TimeSpan representing the time out interval for this operation. Specify System.Text.RegularExpressions.Regex.InfiniteMatchTimeout
        /// to indicate that the method should not time out.
        /// </param>
        public FeatureConditionalContentRegex(TimeSpan timeout) : 
                this()
        {
            System.Text.RegularExpressions.Regex.ValidateMatchTimeout(timeout);
            this.internalMatchTimeout = timeout;
        }
    }
}
