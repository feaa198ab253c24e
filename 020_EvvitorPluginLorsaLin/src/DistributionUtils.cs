using System;
using System.Collections.Generic;
using Evvitor.Base.Framework.Serialization.Distribution;
using Newtonsoft.Json;

namespace Evvitor.Plugin.LorsaLin
{
    /// <summary>
    /// Reads the status replies of a distribution run on the primary.
    /// </summary>
    internal static class DistributionUtils
    {
        /// <summary>
        /// Passes each log line of a <see cref="DistributionStatus"/> reply to <paramref name="log"/> once:
        /// every poll returns the whole log so far, so lines seen before (kept in <paramref name="loggedLines"/>) are skipped.
        /// </summary>
        public static void HandleStatusResult(HashSet<string> loggedLines, string result, Action<string> log)
        {
            if (string.IsNullOrWhiteSpace(result))
            {
                return;
            }

            var status = JsonConvert.DeserializeObject<DistributionStatus>(result);
            if (string.IsNullOrEmpty(status?.Logs))
            {
                return;
            }

            foreach (var line in status.Logs.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (loggedLines.Add(line))
                {
                    log(line);
                }
            }
        }
    }
}
