/*
 * Lists items connected to the tasks of the base role-entry source, limited to the types named in
 * the TargetItemTypes setting. Containers and version entities are swapped for their last version,
 * repeats are merged, and the storage finder then applies sorting, paging, filter, data culture
 * and OpenElement permission; counting runs the same query with a one-entry page.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class RoleEntryTaskCoronaDataSource : RoleEntryTaskDataSource
    {

        private readonly string[] _targetItemTypes;

        public RoleEntryTaskCoronaDataSource(SettingsBase settings)
            : base(settings)
        {
            // The setting is split on single spaces, so "A B" gives {"A", "B"}; a missing setting
            // or value leaves an empty array, which matches no item and makes the list empty.
            if (settings.TryGetValue("TargetItemTypes", out var types) && types != null)
            {
                _targetItemTypes = types.Value?.Split(' ');
            }

            _targetItemTypes ??= new string[0];
        }

        internal override int GetCountInternal(ContextToken token, ViewFilter filter)
        {
            var paging =
                Paging.Limit(1);

            // The proxies are discarded; the count is read from the TotalCount the query records
            // on the paging object.
            GetProxiesInternal(token, default, paging, default, filter);

            return
                (int)paging.TotalCount;
        }

        protected override System.Collections.Generic.IEnumerable<ProxyBase> GetProxiesInternal(ContextToken token, ProxyBase proxy, Paging paging, System.Collections.Generic.IEnumerable<OrderByAttribute> sorting, ViewFilter filter, Framework.Storage.LastVersionStrategy lastVersionStrategy = Framework.Storage.LastVersionStrategy.DetectFromRole)
        {

            var rcb =
                token.Context.Behaviours.ReleaseBehaviour;

            // Base tasks are fetched without paging, sorting or filter, because those apply only
            // to the connected items found afterwards.
            var items =
                base.GetProxiesInternal(token, proxy, default, default, default);

            // With no sorting requested, the facet view's own order is used.
            sorting =
                sorting.IsEmpty()
                ? FacetView.OrderBy
                : sorting;

            var finder =
                token
                    .Context
                    .Storage
                    .UseViewArgs()
                    .OrderBy(sorting)
                    .WithPaging(paging)
                    .Filter(filter)
                    .WithCulture(ExternalServices.GetDataCulture())
                    .WithPermissionType(PermissionType.OpenElement)
                    .WithContextToken(token);

            // Item3 of each connected-item tuple is the item tested against the target types; an
            // item whose last version lookup returns null is dropped before proxies are built and
            // merged.
            return
                items
                    .SelectMany(p => p.GetConnectedItems().Select(t => t.Item3))
                    .Where(i => _targetItemTypes.Contains(i.Type))
                    .Select(i => rcb.IsContainer(i) || rcb.IsVersionEntity(i)
                        ? rcb.GetLastVersionEntity(i, token, Framework.Storage.LastVersionStrategy.DetectFromRole)
                        : i)
                    .ExcludeNullValues()
                    .Select(e => ProxyBase.Get(token.Context, e))
                    .Distinct()
                    .Select(p => p.PrimaryEntity)
                    .FindEntities(finder)
                    .Select(e => ProxyBase.Get(token.Context, e));

        }

    }
}
