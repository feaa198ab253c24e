/*
 * Groups the working settings and state for importing one spreadsheet: the OpenXML sheet data and
 * shared string table, column metadata keyed by int, original and changed entities keyed by
 * string, storages, the target facet view and property filters. Every member is a settable
 * nullable property without defaults or checks.
 */
using System.Collections.Generic;
using DocumentFormat.OpenXml.Spreadsheet;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;

namespace Evvitor.Plugin.XlsSerialization.XlsImport
{
	internal class ExcelFileImportConfiguration
	{
		public IEnumerable<FacetViewProperty>? AdjustedTargetFacetViewProperties { get; set; }

		public Dictionary<string, IEntity>? ChangedEntities { get; set; }

		public Dictionary<int, ColumnMetaData>? ColumnMetaDataList { get; set; }

		public SheetData? DataSheet { get; set; }

		public ApplicationLayerStorage? OriginalDataStorage { get; set; }

		public Dictionary<string, IEntity>? OriginalExportedEntities { get; set; }

		public List<string>? PropertyFilters { get; set; }

		public SharedStringTable? SharedStringTable { get; set; }

		public FacetView? TargetStorageFacetView { get; set; }

		public IStorage? ToCopyDataStorage { get; set; }
	}
}
