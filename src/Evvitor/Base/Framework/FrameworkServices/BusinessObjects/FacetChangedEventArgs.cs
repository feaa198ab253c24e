#region Using System References

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Evvitor.Base.Framework.BusinessObjects;

#endregion

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>
    /// Reports the elements that were added, changed or deleted, plus their earlier states, since
    /// the last change was reported.
    /// </summary>
    public sealed class FacetChangedEventArgs : EventArgs
    {
        #region Constructors and Initializers

        #region Constructors

        /// <summary>
        /// Each collection is copied into a new list, so later changes to the caller's collections
        /// do not show here. A null argument becomes an empty collection, so none of the properties
        /// are ever null.
        /// </summary>
        internal FacetChangedEventArgs(ICollection<ProxyBase> newElements, ICollection<ProxyBase> oldElements, ICollection<ProxyBase> changedElements, ICollection<ProxyBase> deletedElements)
        {
            NewElements = new ReadOnlyCollection<ProxyBase>(newElements != null ? new List<ProxyBase>(newElements) : new List<ProxyBase>());
            OldElements = new ReadOnlyCollection<ProxyBase>(oldElements != null ? new List<ProxyBase>(oldElements) : new List<ProxyBase>());
            ChangedElements = new ReadOnlyCollection<ProxyBase>(changedElements != null ? new List<ProxyBase>(changedElements) : new List<ProxyBase>());
            DeletedElements = new ReadOnlyCollection<ProxyBase>(deletedElements != null ? new List<ProxyBase>(deletedElements) : new List<ProxyBase>());
        }

        #endregion

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets a collection containing all elements that have been changed since the last change was reported.
        /// </summary>
        /// <value>The changed elements.</value>
        public ReadOnlyCollection<ProxyBase> ChangedElements { get; private set; }
        /// <summary>
        /// Gets a collection containing all elements that have been deleted since the last change was reported.
        /// </summary>
        /// <value>The deleted elements.</value>
        public ReadOnlyCollection<ProxyBase> DeletedElements { get; private set; }
        /// <summary>
        /// Gets a collection containing all elements that have been added since the last change was reported.
        /// </summary>
        /// <value>The new elements.</value>
        public ReadOnlyCollection<ProxyBase> NewElements { get; private set; }
        /// <summary>
        /// Gets a collection containing all elements before they have been modified since the last change was reported.
        /// </summary>
        /// <value>The old elements.</value>
        public ReadOnlyCollection<ProxyBase> OldElements { get; private set; }

        #endregion
    }
}
