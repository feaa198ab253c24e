namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    #region Using Directives

    using Evvitor.Base.Framework.BusinessObjects;

    #endregion


    /// <summary>
    /// Contains the results of the execution of a process automation task.
    /// </summary>
    public class AutomationRunResult
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AutomationRunResult" /> class.
        /// </summary>
        /// <param name="outputFolderUri">The URI to the output folder of the process automation task.</param>
        /// <param name="reportLog">A report log that contains information about the execution of the process automation task.</param>
        /// <param name="taskProxy">The proxy just created by the process automation task if any; otherwise <c>null</c>.</param>
        public AutomationRunResult(string outputFolderUri, IReportLog reportLog, ProxyBase taskProxy)
        {
            // The values are stored as given, with no null checks, so TaskProxy and ReportLog may
            // both be null when read back.
            OutputFolderUri = outputFolderUri;
            TaskProxy = taskProxy;
            // The properties have private setters, so a result cannot be changed after
            // construction.
            ReportLog = reportLog;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the URI to the  output folder of the process automation task.
        /// </summary>
        /// <value>
        /// The URI to the output directory of the process automation task.
        /// </value>
        public string OutputFolderUri { get; private set; }

        /// <summary>
        /// Gets the proxy just created by the process automation task if any; otherwise <c>null</c>.
        /// </summary>
        /// <value>
        /// A <see cref="ProxyBase" /> instance in case the process automation task created a new proxy; otherwise <c>null</c>.
        /// </value>
        public ProxyBase TaskProxy { get; private set; }

        /// <summary>
        /// Gets a report log that contains information about the execution of the process automation task.
        /// </summary>
        /// <value>
        /// A <see cref="IReportLog" /> instance.
        /// </value>
        public IReportLog ReportLog { get; private set; }

        #endregion
    }
}
