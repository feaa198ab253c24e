using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.StorageUtility;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Method
{
    /// <summary>
    /// The target selections we should display
    /// </summary>
    public class ViewContentActionResult
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ViewContentActionResult"/> class.
        /// </summary>
        /// <param name="selection">The selection for updating.</param>
        public ViewContentActionResult(FacetViewSelection selection)
            :this(selection.YieldThis())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ViewContentActionResult"/> class.
        /// </summary>
        /// <param name="selections">The selections for updating... for compatibility.</param>
        /// <param name="updates">The selections for updating.</param>
        /// <param name="removes">The selections for removal.</param>
        /// <param name="inserts">The selections for insertion.</param>
        /// <param name="updateAll">if the flag to update all is set</param>
        /// <param name="taskIds">The tasks to update</param>
        /// <param name="openInNewTab">if the flag to open new view is set</param>
        /// <param name="updateToolbar">if the flag to update Toolbar is set</param>
		/// <param name="openDialogInformation">Information about a dialog that must be opened</param>
        public ViewContentActionResult(IEnumerable<FacetViewSelection> selections = null, IEnumerable<FacetViewSelection> updates = null, IEnumerable<FacetViewSelection> removes = null, IEnumerable<FacetViewSelection> inserts = null, bool updateAll = false, IEnumerable<string> taskIds = null, bool openInNewTab = false, bool updateToolbar = false, DialogInformation openDialogInformation = null)
        {
            // Selections is kept beside Updates for older callers; both are exposed separately and
            // not merged.
            Selections = selections?? Enumerable.Empty<FacetViewSelection>();
            Updates = updates ?? Enumerable.Empty<FacetViewSelection>();
            Removes = removes ?? Enumerable.Empty<FacetViewSelection>();
            Inserts = inserts ?? Enumerable.Empty<FacetViewSelection>();
            UpdateAll = updateAll;
            TaskIds = taskIds ?? Enumerable.Empty<string>();
            OpenInNewTab = openInNewTab;
            UpdateToolbar = updateToolbar;
            // This may stay null, meaning no dialog needs to be opened.
            OpenDialogInformation = openDialogInformation;
        }

        /// <summary>
        /// Gets all the target selects we should insert.
        /// </summary>
        /// <value>
        /// The target selects for insert.
        /// </value>
        public IEnumerable<FacetViewSelection> Inserts { get; }

        /// <summary>
        /// Gets the dialog information.
        /// </summary>
        /// <value>
        /// The dialog information.
        /// </value>
        public DialogInformation OpenDialogInformation { get; }

        /// <summary>
        /// Gets a value indicating whether to open a new view.
        /// </summary>
        /// <value>
        ///   <c>true</c> if open a new view; otherwise, <c>false</c>.
        /// </value>
        public bool OpenInNewTab { get; }

        /// <summary>
        /// Gets the target selects we should remove.
        /// </summary>
        /// <value>
        /// The target selects to remove.
        /// </value>
        public IEnumerable<FacetViewSelection> Removes { get; }

        /// <summary>
        /// Gets the target selects we should update (obsolete - for compatibility).
        /// </summary>
        /// <value>
        /// The target selects to update.
        /// </value>
        public IEnumerable<FacetViewSelection> Selections { get; }

        /// <summary>
        /// Gets the information of task ids.
        /// </summary>
        /// <value>
        /// The task ids.
        /// </value>
        public IEnumerable<string> TaskIds { get; private set; }

        /// <summary>
        /// Gets a value indicating whether we should update all target selects.
        /// </summary>
        /// <value>
        ///   <c>true</c> if we update; otherwise, <c>false</c>.
        /// </value>
        public bool UpdateAll { get; }

        /// <summary>
        /// Gets all the target selects we should update.
        /// </summary>
        /// <value>
        /// The target selects to update.
        /// </value>
        public IEnumerable<FacetViewSelection> Updates { get; }

        /// <summary>
        /// Gets a value indicating whether to update Toolbar.
        /// </summary>
        /// <value>
        ///   <c>true</c> if we update Toolbar; otherwise, <c>false</c>.
        /// </value>
        public bool UpdateToolbar { get; }
    }
}
