/*
 * Grid data source that behaves like GridDataSource except that reading root entities requires no
 * permission.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class UnrestrictedGridDataSource : GridDataSource
    {
        public UnrestrictedGridDataSource(SettingsBase settings) : base(settings)
        {
        }

        protected override PermissionType RequiredGetRootEntitiesPermission
        {
            get { return PermissionType.None; }
        }
    }
}
