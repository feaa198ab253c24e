using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>
    /// Serves the permission controls of an edit-permissions dialog as working copies: the first
    /// read clones the base entity's controls, and later inserts and removals act only on those
    /// copies and the dialog entity's ATX_PERMISSION_CONTROLS list.
    /// </summary>
    public class RelatedPermissionControlDataSource : ElementsDataSource
    {

        public RelatedPermissionControlDataSource(SettingsBase settings) : base(settings)
        {

        }

        //
        // Summary:
        //     Gets the root elements.
        //
        // Parameters:
        //   token:
        //     The token.
        //
        //   proxy:
        //     The proxy.
        //
        //   paging:
        //     The paging.
        //
        // Returns:
        //     The root elements.
        public override IEnumerable<ProxyBase> GetRootProxies(ContextToken token, ProxyBase proxy, Paging paging, IEnumerable<OrderByAttribute> sorting, ViewFilter filter)
        {
            // Root proxies are the same list as the children of the dialog entity, so paging,
            // sorting and filter pass straight through.
            return GetProxies(token, proxy, paging, sorting, filter);
        }

        //
        // Summary:
        //     Inserts the a sub element with the specified proxy to the specified proxy.
        //
        // Parameters:
        //   token:
        //     The token.
        //
        //   proxy:
        //     The parent proxy.
        //
        //   type:
        //     The type.
        //
        //   title:
        //     The title.
        //
        // Returns:
        //     The inserted element or null.
        public override ProxyBase Insert(ContextToken token, ProxyBase proxy, string type, string title)
        {
            using (var tran = new TransactionScope(token.Context.Storage))
            {
                var newProxy = base.Insert(token, proxy, type, title);

                // With no parent entity the new element is still committed, but it is linked to no
                // owner and carries no dialog key.
                if (proxy?.PrimaryEntity != null)
                {
                    ProxyBase parentProxy = null;
                    var parentItem = proxy?.PrimaryEntity as IItem;
                    // CHeck type first
                    if (parentItem != null && StringComparer.OrdinalIgnoreCase.Equals("OTX_PERMISSION_CONTROL", parentItem.Type))
                    {
                        var originkey = proxy.PrimaryEntity.GetAttributeValue<string>("application/x-attribute.edit-permission-dialog-key", CultureInfo.InvariantCulture);
                        parentProxy = token.FacetView.DataSource.GetProxy(token, originkey);
                    }
                    else
                    {
                        parentProxy = proxy;
                    }

                    // A null here means the dialog key pointed to nothing loadable, and the new
                    // control is left unlinked.
                    if (parentProxy != null)
                    {
                        var origins = parentProxy.PrimaryEntity.GetOriginKeys("ATX_PERMISSION_CONTROLS");
                        // Union keeps the owner's key list free of duplicates if the same origin
                        // key is added twice.
                        parentProxy.PrimaryEntity.SetOriginKeys("ATX_PERMISSION_CONTROLS", origins.Union(newProxy.OriginKey.YieldThis()));
                        newProxy.GetMappedItem().SetPermissionControlOwner(parentProxy);
                        // The dialog key and the cleared deleted flag make the new control look
                        // like the clones made at initialization, so reads and later inserts treat
                        // it the same way.
                        newProxy.SetAttributeValue("application/x-attribute.edit-permission-dialog-key", CultureInfo.InvariantCulture, parentProxy.OriginKey);
                        newProxy.SetAttributeValue("application/x-attribute.edit-permission-dialog-deleted-control", CultureInfo.InvariantCulture, false);
                    }

                }

                tran.Commit();

                return newProxy;
            }
        }

        //
        // Summary:
        //     Removes the element with the specified proxy.
        //
        // Parameters:
        //   token:
        //     The token.
        //
        //   proxy:
        //     The proxy.
        //
        // Returns:
        //     True if the removal was successful, otherwise False.
        public override bool Remove(ContextToken token, ProxyBase proxy)
        {
            // Removal never deletes storage; it only marks a permission control as deleted, and
            // any other type is refused.
            if (proxy == null)
            {
                return false;
            }
            if (!string.Equals(proxy.PrimaryEntity.Type, "OTX_PERMISSION_CONTROL", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Reads in this data source skip entities with this flag, so the control disappears
            // from the dialog while its key stays in the list.
            proxy.SetAttributeValue("application/x-attribute.edit-permission-dialog-deleted-control", CultureInfo.InvariantCulture, true);

            return true;
        }

        //
        // Summary:
        //     Returns whether the specified element can be inserted.
        //
        // Parameters:
        //   token:
        //     The token.
        //
        //   proxy:
        //     The proxy of the elements parent.
        //
        //   type:
        //     The element type.
        //
        // Returns:
        //     True if the element can be inserted, otherwise False.
        protected override bool CanInsertInternal(ContextToken token, ProxyBase proxy, string type)
        {
            // Any parent allows an insert; only a missing parent is refused.
            if (proxy == null)
            {
                return false;
            }
            return true;
        }
        //
        // Summary:
        //     Gets a list of dynamic insertable types. Key: New => Contains insertable element
        //     types for the FacetView.FacetType.DefinitionContainerElementType. Key: Existing
        //     => Contains insertable element types for the FacetView.FacetType.Elementtype
        //
        // Parameters:
        //   token:
        //     The token.
        //
        //   proxy:
        //     The proxy.
        //
        // Returns:
        //     A List of InsertableElementTypes.
        protected override IDictionary<CandidateDirection, IEnumerable<IType>> GetInsertableDynamicTypesInternal(ContextToken token, ProxyBase proxy)
        {
            // special handling for PCD, insert candidates should always include the item type, no matter what the item type's properties are
            var type = token.Context.Method.ItemTypes["OTX_PERMISSION_CONTROL"];

            return new Dictionary<CandidateDirection, IEnumerable<IType>> { { CandidateDirection.New, type.YieldThis<IType>() } };
        }
        //
        // Summary:
        //     Gets a list of insertable element types.
        //
        // Parameters:
        //   token:
        //     The token.
        //
        //   editPermissionsRequired:
        //     if sets to True; element type not editable will be excluded.
        //
        //   creationPermissionsRequired:
        //     if sets to True; element type not creatable for current user(typically the Editor-Role)
        //     will be excluded.
        //
        // Returns:
        //     A List of InsertableElementTypes.
        protected override IDictionary<string, IEnumerable<IType>> GetInsertableStaticTypesInternal(ContextToken token, bool editPermissionsRequired, bool creationPermissionsRequired)
        {

            // Only permission controls can be inserted here, whatever the facet configuration
            // lists.
            var allTypes = new List<string> { "OTX_PERMISSION_CONTROL" };


            return new Dictionary<string, IEnumerable<IType>> { { "ALL", allTypes.Select(x => token.Context.Method.ItemTypes[x]) } };
        }
        //
        // Summary:
        //     The internal method for GetProxies(ContextToken,ProxyBase,Paging).
        //
        // Parameters:
        //   token:
        //     The token.
        //
        //   proxy:
        //     The primary proxy.
        //
        // Returns:
        //     The proxies.
        protected override IEnumerable<ProxyBase> GetProxiesInternal(ContextToken token, ProxyBase proxy, Paging paging, IEnumerable<OrderByAttribute> sorting, ViewFilter filter, LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)
        {
            // Only a dialog entity of type OTX_EDIT_PERMISSIONS has children here; every other
            // parent gives an empty list.
            if (!(proxy?.PrimaryEntity is IItem parent) || !StringComparer.OrdinalIgnoreCase.Equals("OTX_EDIT_PERMISSIONS", parent.Type))
            {
                return Enumerable.Empty<ProxyBase>();
            }

            // Check if this dialog is already initialized

            if (!parent.GetAttributeValue<bool>("application/x-attribute.edit-permission-dialog-initialized", CultureInfo.InvariantCulture))
            {
                // The controls are cloned once per dialog; the initialized flag set below stops a
                // second read from cloning them again and replacing the user's edits.
                parent.GetBaseEntityFromDialogEntity(out var baseEntity, out var basedataSource);
                // Keys that no longer resolve to a mapped item are dropped, so the dialog may
                // start with fewer controls than the base entity lists.
                var references = baseEntity.GetOriginKeys("ATX_PERMISSION_CONTROLS").Select(x => GetProxy(token, x)?.GetMappedItem()).ExcludeNullValues().ToList();
                var clones = references.Select(x => token.Context.Storage.CopyTo(token.Context.Storage, x)).ToList();

                foreach (var clone in clones)
                {
                    clone.SetAttributeValue("application/x-attribute.edit-permission-dialog-key", CultureInfo.InvariantCulture, parent.OriginKey);
                    clone.SetAttributeValue("application/x-attribute.edit-permission-dialog-deleted-control", CultureInfo.InvariantCulture, false);
                }

                // The dialog now points at the clones, so edits never touch the base entity's own
                // controls.
                parent.SetOriginKeys("ATX_PERMISSION_CONTROLS", clones.Select(x => x.OriginKey));
                parent.SetAttributeValue("application/x-attribute.edit-permission-dialog-initialized", CultureInfo.InvariantCulture, true);
            }

            // Because of the mapping of DataSource results must be IEntity both baseEntity and PRimaryEntities to copy can come out!
            var oks = parent.GetOriginKeys("ATX_PERMISSION_CONTROLS");
            // Keys marked deleted stay in the list but are filtered out here, as in
            // GetProxyInternal.
            var entities = oks.Select(o => token.Context.Storage.LoadByOriginKey<IEntity>(o)).Where(e => !e.GetAttributeValue<bool>("application/x-attribute.edit-permission-dialog-deleted-control"));
            return entities.Select(e => ProxyBase.Get(token.Context, e));
        }
        //
        // Summary:
        //     The internal method for GetProxy(ContextToken,string).
        //
        // Parameters:
        //   token:
        //     The token.
        //
        //   id:
        //     The id.
        //
        // Returns:
        //     The proxy.
        protected override ProxyBase GetProxyInternal(ContextToken token, string id)
        {
            if (!TryValidateToken(token))
            {
                return default;
            }

            if (string.IsNullOrWhiteSpace(id))
            {
                return default;
            }

            // Loads through this data source's Context, not token.Context.
            var entity = Context.Storage.LoadByOriginKey<IEntity>(id);

            if (entity == null)
            {
                return default;
            }

            // Controls marked deleted cannot be found by key either, so they look removed
            // everywhere.
            if (entity.GetAttributeValue<bool>("application/x-attribute.edit-permission-dialog-deleted-control"))
            {
                return default;
            }

            return ProxyBase.Get(token.Context, entity);
        }
    }
}
