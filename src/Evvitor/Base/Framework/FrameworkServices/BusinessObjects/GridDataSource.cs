/*
 * Configures an elements data source for grids: it reports server-side filtering and sorting as
 * supported and disables sorting on select. MapToEditorMode comes from the "MapToEditorMode"
 * setting when present, otherwise from the base class.
 */
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class GridDataSource : ElementsDataSource
    {
        private readonly bool _mapToEditorMode;

        public GridDataSource(SettingsBase settings) : base(settings)
        {
            // Read once at construction, so the value is fixed for this instance. When the setting
            // is absent, the base class's MapToEditorMode at that moment is kept.
            _mapToEditorMode = settings.TryGetValue("MapToEditorMode", out KeyValueSetting keyValueSetting)
                ? keyValueSetting.ValueToBool()
                : base.MapToEditorMode;
        }

        public override bool DisableSortingOnSelect => true;

        public override bool IsServerSideFilteringSupported => true;

        public override bool IsServerSideSortingSupported => true;

        public override bool MapToEditorMode => _mapToEditorMode;
    }
}
