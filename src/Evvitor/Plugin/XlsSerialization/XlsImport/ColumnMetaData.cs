/*
 * Holds the fixed description of one spreadsheet column for import: its position, title, culture
 * id and import flag. It also keeps two facet view properties, stored as plain objects and exposed
 * through typed read-only properties.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Plugin.XlsSerialization.XlsImport
{
	internal class ColumnMetaData
	{
		readonly object _adjustedSourceFacetViewProperty;
		readonly object _adjustedTargetFacetViewProperty;

		public ColumnMetaData(int columnIndex, string title, bool ignoreForImport, int lcid, object adjustedSourceFacetViewProperty, object adjustedTargetFacetViewProperty)
		{
			this.Title = title;
			this.ColumnIndex = columnIndex;
			this.IgnoreForImport = ignoreForImport;
			this.Lcid = lcid;
			this._adjustedSourceFacetViewProperty = adjustedSourceFacetViewProperty;
			this._adjustedTargetFacetViewProperty = adjustedTargetFacetViewProperty;
		}

		/// <summary>
		/// The as-cast yields null for a null or differently typed argument instead of throwing, so
		/// callers such as the importer guard it with NotNull before use.
		/// </summary>
		public FacetViewProperty? AdjustedSourceFacetViewProperty => this._adjustedSourceFacetViewProperty as FacetViewProperty;

		public FacetViewProperty? AdjustedTargetFacetViewProperty => this._adjustedTargetFacetViewProperty as FacetViewProperty;

		public int ColumnIndex { get; }

		public bool IgnoreForImport { get; }

		public int Lcid { get; }

		public string Title { get; }
	}
}
