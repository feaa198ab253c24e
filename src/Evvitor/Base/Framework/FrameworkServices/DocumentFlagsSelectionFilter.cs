#pragma warning disable
#pragma warning disable RCS1036

namespace Evvitor.Base.Framework.FrameworkServices
{
	#region Using Directives

	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Globalization;
	using System.Linq;

	using Evvitor.Base.Framework.Services.ContextService;

	using Utilities;

	#endregion

	#region Implementation

	/// <summary>
	/// Build selection for Document Flags.
	/// </summary>
	public class DocumentFlagsSelectionFilter : Method.IAttributeSelectionFilter
	{
		/// <summary>
		/// Creates a new Instance of 'DocumentFlagsSelectionFilter'.
		/// </summary>
		public DocumentFlagsSelectionFilter(IContext context)
		{
			// Do nothing
		}

		/// <summary>
		/// Gets whether this selection filter is required or is optional.
		/// </summary>
		public Boolean IsNullable => false;

		/// <summary>
		/// Finalizes the selection and returns the new dictionary.
		/// </summary>
		/// <param name="entityType">Current <see cref="Method.IEntityType"/>.</param>
		/// <param name="entity">Current <see cref="IEntity"/>.</param>
		/// <param name="type">Current <see cref="Method.IAttributeType"/>.</param>
		/// <param name="baseDictionary">Complete dictionary.</param>
		public ReadOnlyDictionary<String, Method.ISelectableValue> CompleteSelection(Method.IEntityType entityType, IEntity entity, String type, ReadOnlyDictionary<String, Method.ISelectableValue> baseDictionary)
		{
			// The base dictionary's values are passed in but then ignored by FilterSelection, so
			// the result holds only the entity's flags. Duplicate flag values would make
			// ToDictionary throw.
			return this.FilterSelection(entity, type, baseDictionary.Values).ToDictionary(e => e.Key).AsReadOnly();
		}

		/// <summary>
		/// Filters the selection list and returns the new filtered selection.
		/// </summary>
		/// <param name="entity">Current <see cref="IEntity"/>.</param>
		/// <param name="type">Current <see cref="Method.IAttributeType"/>.</param>
		/// <param name="baseSelection">IEnumerable of instances of <see cref="Method.ISelectableValue"/> where the selection will be filtered.</param>
		public IEnumerable<Method.ISelectableValue> FilterSelection(IEntity entity, String type, IEnumerable<Method.ISelectableValue> baseSelection)
		{
			var availableContentFlags = entity.GetAttributeValue<String[]>("application/x-attribute.available-content-flags", CultureInfo.InvariantCulture);
			// Null and empty flags are removed, since an empty key cannot be offered as a choice.
			availableContentFlags = availableContentFlags?.Where(x => !String.IsNullOrEmpty(x)).ToArray();
			var selection = availableContentFlags?.AsLocalizedSelectable(y => y, (a, c) => a);
			// A missing attribute leaves the selection null, and CheckNull turns that into the
			// result.
			return selection.CheckNull();
		}
	}

	#endregion
}
