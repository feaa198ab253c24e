using System.Collections.Generic;

namespace Evvitor.Base.WebUtilities.Selection
{
    /// <summary>
    /// Determines whether the specified origin key is contained in a selection.
    /// </summary>
    public delegate bool SelectionContainment(string originKey);

    /// <summary>
    /// The ISelectionFilter interface.
    /// </summary>
    public interface ISelectionFilter
    {
        /// <summary>
        /// Determines whether contains the specified origin key.
        /// </summary>
        /// <param name="originKey">The origin key.</param>
        /// <returns>
        /// <c>true</c> if filter contains the specified key; otherwise, <c>false</c>.
        /// </returns>
        bool Include(string originKey);
    }

    /// <summary>
    /// The ISelectionProvider interface.
    /// </summary>
    public interface ISelectionProvider
    {
        /// <summary>
        /// Takes a base list of origin keys and returns the list after expansion; the declaration
        /// fixes no order or duplicate handling.
        /// </summary>
        IList<string> ExpandSelection(IList<string> baseSelection);
    }
}
