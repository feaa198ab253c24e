using System;
using System.Configuration;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    /// <summary>Struct encapsulting the retry count and the wait time between two attempts.</summary>
    public struct WaitAndRetry
    {
        private static int DefaultWaitTime
        {
            get
            {
                // A missing, unparsable or negative setting falls back to 500 ms. The value is
                // read once through the lazy default.
                if (!int.TryParse(
                        ConfigurationManager.AppSettings["Sql:WaitAndRetry:Default:WaitTime"],
                        out int result) || result < 0)
                    return 500;
                return result;
            }
        }

        private static int DefaultRetryCount
        {
            get
            {
                // A missing, unparsable or negative setting falls back to 5 retries.
                if (!int.TryParse(
                        ConfigurationManager.AppSettings["Sql:WaitAndRetry:Default:RetryCount"],
                        out int result) || result < 0)
                    return 5;
                return result;
            }
        }

        /// <summary>
        /// Thread-safe lazy creation, so configuration is read once per process and later changes
        /// are ignored.
        /// </summary>
        private static readonly Lazy<WaitAndRetry> _default = new Lazy<WaitAndRetry>(() =>
            new WaitAndRetry(DefaultWaitTime, DefaultRetryCount), true);

        /// <summary>Initializes a new instance of the <see cref="WaitAndRetry"/>.</summary>
        /// <param name="waitTime">The waiting time between two attempts as <see cref="TimeSpan"/>.</param>
        /// <param name="retryCount">The number of retry attempts.</param>
        public WaitAndRetry(TimeSpan waitTime, int retryCount)
        {
            WaitTime = waitTime;
            RetryCount = retryCount;
        }

        /// <summary>Initializes a new instance of the <see cref="WaitAndRetry"/>.</summary>
        /// <param name="waitTimeMilliseconds">The waiting time between two attempts in milliseconds.</param>
        /// <param name="retryCount">The number of retry attempts.</param>
        public WaitAndRetry(int waitTimeMilliseconds, int retryCount)
        {
            WaitTime = TimeSpan.FromMilliseconds(waitTimeMilliseconds);
            RetryCount = retryCount;
        }

        private static int CommonWaitTime
        {
            get
            {
                // A missing, unparsable or negative setting falls back to 100 ms.
                if (!int.TryParse(
                        ConfigurationManager.AppSettings["Sql:WaitAndRetry:Common:WaitTime"],
                        out int result) || result < 0)
                    return 100;
                return result;
            }
        }

        private static int CommonRetryCount
        {
            get
            {
                // A missing, unparsable or negative setting falls back to 5 retries.
                if (!int.TryParse(
                        ConfigurationManager.AppSettings["Sql:WaitAndRetry:Common:RetryCount"],
                        out int result) || result < 0)
                    return 5;
                return result;
            }
        }

        private static readonly Lazy<WaitAndRetry> _common = new Lazy<WaitAndRetry>(() =>
            new WaitAndRetry(CommonWaitTime, CommonRetryCount), true);

        /// <summary>The default sql logic (500 ms and 5 times).</summary>
        public static WaitAndRetry Default => _default.Value;
        /// <summary>Every sql part (100 ms and 5 times).</summary>
        public static WaitAndRetry Common => _common.Value;
        /// <summary>The number of retry attempts.</summary>
        public int RetryCount { get; }
        /// <summary>The waiting time between two attempts.</summary>
        public TimeSpan WaitTime { get; }
    }
}
