using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Linq;
using System.Threading;

using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;


namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>
    /// Data source for the <c>Edit Permissions</c> dialog
    /// </summary>
    public class EditPermissionsDialogDataSource : ElementsDataSource
    {
        /// <summary>
        /// Creates new instance of the <see cref="EditPermissionsDialogDataSource"/> class
        /// </summary>
        /// <param name="settings"></param>
        public EditPermissionsDialogDataSource(SettingsBase settings)
            : base(settings)
        { }

        /// <summary>
        /// Removes specified proxy object from data source
        /// </summary>
        /// <param name="token">Context token</param>
        /// <param name="proxy">Proxy object to remove.</param>
        public override bool Remove(ContextToken token, ProxyBase proxy)
        {
            // Check proxy object
            if (!(proxy?.PrimaryEntity is IItem entity))
                return false;

            // Check object type
            ProxyBase dialogProxy = null;

            // Removal accepts either the dialog itself or one of its permission-control entries;
            // any other type leaves dialogProxy null and is rejected below.
            if (StringComparer.OrdinalIgnoreCase.Equals("OTX_EDIT_PERMISSIONS", proxy.PrimaryEntityType.Name))
                dialogProxy = proxy;

            else if (StringComparer.OrdinalIgnoreCase.Equals("OTX_PERMISSION_CONTROL", proxy.PrimaryEntityType.Name))
            {
                // A permission-control entry points back to its dialog through this origin key, so
                // deleting an entry deletes the whole dialog.
                var dialogKey = proxy.PrimaryEntity.GetAttributeValue<string>("application/x-attribute.edit-permission-dialog-key");
                dialogProxy = ProxyBase.Get(token.Context, Context.Storage.LoadByOriginKey<IEntity>(dialogKey));
            }

            // The resolved proxy is checked again, because the loaded key may point at a missing
            // entity or at another type.
            if (!StringComparer.OrdinalIgnoreCase.Equals("OTX_EDIT_PERMISSIONS", dialogProxy?.PrimaryEntityType.Name))
                return false;

            // Wait for the dialogue to initialize
            for (int counter = 1; counter < 10 && dialogProxy != null && !dialogProxy.PrimaryEntity.GetAttributeValue<bool>("application/x-attribute.edit-permission-dialog-initialized"); counter++)
                Thread.Sleep(1000);

            // Something went wrong, the dialog has not been initialized
            if (dialogProxy != null && !dialogProxy.PrimaryEntity.GetAttributeValue<bool>("application/x-attribute.edit-permission-dialog-initialized"))
                return false;

            // Remove permissions
            using (var scope = new TransactionScope(token.Context.Storage))
            {
                // The query is lazy, so each permission is loaded by origin key only when Delete
                // enumerates it, inside the transaction scope.
                var permissions = RelatedEntitiesContext.GetOriginKeys(dialogProxy.PrimaryEntity, "ATX_PERMISSION_CONTROLS", null).Select(x => token.Context.Storage.LoadByOriginKey<IItem>(x));

                // The dialog and all its permission entries go in one delete call, so either all
                // of them are removed or none.
                token.Context.Storage.Delete(dialogProxy.PrimaryEntity.Yield<IEntity>(permissions));

                // Without this commit, disposing the scope leaves the deletion uncommitted.
                scope.Commit();
            }

            // The wait loop sleeps at most nine times one second, about nine seconds, before the
            // initialization check gives up.
            return true;
        }
    }
}
