/*
 * Lists the .log files found directly in a directory, sorted by descending file name, as entries
 * that carry the bare log name, the file name and the full path; the entries are built once in the
 * constructor and never refreshed.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Evvitor.Web.Models.Admin
{
    public class LogsModel
    {
        public List<LogEnty> Entries { get; } = new List<LogEnty>();

        internal LogsModel(string directory)
        {
            var directoryInfo = new DirectoryInfo(directory);

            // A missing directory yields an empty list instead of an exception.
            if (directoryInfo.Exists)
            {
                // Sorted by name only, not by file timestamps.
                foreach (var logFile in directoryInfo.GetFiles("*.log").OrderByDescending(f => f.Name))
                {
                    Entries.Add(new LogEnty(directory, Path.GetFileNameWithoutExtension(logFile.Name)));
                }
            }
        }

        public class LogEnty
        {
            private string _directory;
            private string _logName;

            internal LogEnty(string directory, string logName)
            {
                _directory = directory;
                _logName = logName;
                // The caller strips the extension and it is re-added here, so "app.log" gives
                // LogName "app", LogFile "app.log" and FullLogFile "<directory>/app.log".
                LogFile = $"{logName}.log";
                FullLogFile = Path.Combine(_directory, LogFile);
            }

            /// <summary>
            /// Checked against the file system on each read, so it can become false after the list
            /// was built.
            /// </summary>
            public bool Exists => File.Exists(FullLogFile);

            public string FullLogFile { get; }

            public string LogFile { get; }

            public string LogName => _logName;
        }
    }
}
