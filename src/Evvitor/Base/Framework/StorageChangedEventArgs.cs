/*
 * Event data for a change in storage: one action and the storables it affected. The sequence
 * reference is kept as passed. The single-storable constructor wraps its argument in a one-element
 * array.
 */
using System;
using System.Collections.Generic;
using Evvitor.Base.Framework.Utilities;
using System.Linq.Expressions;

namespace Evvitor.Base.Framework
{
	#region StorageChangedEventArgs
	[Serializable()]
	public sealed class StorageChangedEventArgs : EventArgs
	{
		private IEnumerable<IStorable> _affectedStorables;

		public StorageChangedEventArgs(StorageChangedAction action, IEnumerable<IStorable> affectedStorables)
		{
			this.Action = action;
			this._affectedStorables = affectedStorables;
		}

		/// <summary>
		/// A change of one storable.
		/// </summary>
		public StorageChangedEventArgs(StorageChangedAction action, IStorable affectedStorable)
			: this(action, new[] { affectedStorable })
		{
		}

		public StorageChangedAction Action { get; }

		public IEnumerable<IStorable> AffectedStorables
		{
			get
			{
				return _affectedStorables;
			}
		}
	}
	#endregion StorageChangedEventArgs
}
