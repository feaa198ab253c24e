/*
 * Presents a proxy as a flat, JSON-serializable set of identifiers, names, selection keys and
 * capability flags for a view. Most flags and values delegate to the data source of the token's
 * facet view, passing the token and the proxy. The selection is optional: with the token-only
 * constructor, the selection-based keys are null and the facet and view key are resolved from the
 * context rules for the primary entity. The proxy itself is excluded from serialization.
 */
using Newtonsoft.Json;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.BusinessObjects
{
	public class ProxyInfoBase
	{
		/// <summary>
		/// Null when built from a token alone; every member that reads it either returns null or
		/// falls back to the context rules.
		/// </summary>
		private readonly FacetViewSelection _selection;
		private readonly ContextToken _token;

		[JsonIgnore]
		protected ProxyBase Proxy { get; }

		public ProxyInfoBase(ProxyBase proxy, ContextToken token)
		{
			Proxy = proxy;
			_token = token;
		}

		public ProxyInfoBase(ProxyBase proxy, FacetViewSelection selection)
			: this(proxy, selection.Token)
		{
			_selection = selection;
		}

		public string ContextKey => _selection?.ContextKey;

		public string ElementTypeName => Proxy?.ElementType?.Name;

		public IEnumerable<string> EntityIds
		{
			get
			{
				// Secondary keys come first, then the primary key (added even when null), then the
				// shape key; two secondaries plus a shape give four entries.
				var entityIds = Proxy?.SecondaryEntities?.Select(e => e.OriginKey) ?? Enumerable.Empty<string>();
				var list = entityIds.ToList();

				list.Add(Proxy?.PrimaryEntity?.OriginKey);

				// A hierarchical shape takes precedence over the defining shape.
				var definingShape = Proxy?.HierarchicalShape ?? Proxy?.DefiningShape;
				if (definingShape != null)
				{
					list.Add(definingShape.OriginKey);
				}

				return list;
			}
		}

		public string EntityTypeName
		{
			get
			{
				var name = Proxy?.ElementType?.GetPrimaryMappedEntityType(Proxy?.Context)?.Name
					?? Proxy?.PrimaryEntityType?.Name;
				return name;
			}
		}

		public string FacetTypeName => GetFacet()?.Type?.Name;

		public string FacetViewKey
		{
			get
			{
				var view = _selection?.FacetView?.Key
					?? Proxy?.Context?.Rules?.DetermineFacet(Proxy?.PrimaryEntity)?.DefaultFacetView?.Key;
				return view;
			}
		}

		public bool HasDiagram => Proxy.GetMappedDiagram() != null;

		public bool HasEditPermission
		{
			get
			{
				if (Proxy == null)
				{
					return false;
				}

				// A missing context makes the null check yield true, so architectural elements
				// still go through the permission check. When that check applies, its result is
				// returned without the role check below.
				if (Proxy.Context?.ActivatedFeatures.Contains("ArchitecturalPermissionsFeature") ?? true)
				{
					if (Proxy.ElementType?.IsArchitectural == true)
					{
						var token = ContextToken.CreateContextToken(
							GetFacet(),
							Proxy.Context,
							_token.Role,
							_token.User,
							null,
							_token.CancellationToken);
						return PermissionHelper.IsPermitted(token, Proxy.PrimaryEntity, PermissionType.EditArchitecturalElement);
					}
				}

				// An element with no element type counts as editable.
				if (Proxy.ElementType == null)
				{
					return true;
				}

				return UserUtility.IsValidByRoles(Proxy.ElementType, _token);
			}
		}

		public string Id => Proxy.Id;

		public IDictionary<CandidateDirection, IEnumerable<IType>> InsertableDynamicTypes => _token.FacetView.DataSource.GetInsertableDynamicTypes(_token, Proxy);

		/// <summary>
		/// IsCurrentCopyable
		///  - Proxyが指す実体カレントプロパティオブジェクトがコピー可能か
		/// </summary>
		public bool IsCurrentCopyable => _token?.FacetView?.DataSource?.CanCopy(_token, Proxy) == true;

		/// <summary>
		/// IsCurrentInsertable
		///  - Proxyが指す実体カレントプロパティオブジェクトがInsert可能か
		/// </summary>
		public bool IsCurrentInsertable => _token?.FacetView?.DataSource?.CanInsert(_token, Proxy, null) == true;

		/// <summary>
		/// IsCurrentMovable
		///  - Proxyが指す実体カレントプロパティオブジェクトが移動可能か
		/// </summary>
		public bool IsCurrentMovable => _token?.FacetView?.DataSource?.CanMove(_token, Proxy, MoveAction.Down) == true;

		/// <summary>
		/// IsCurrentRemovable
		///  - Proxyが指す実体カレントプロパティオブジェクトが削除可能か
		/// </summary>
		public bool IsCurrentRemovable => _token?.FacetView?.DataSource?.CanRemove(_token, Proxy) == true;

		/// <summary>
		/// Unlike the null-safe flags above, these members require a token with a facet view and
		/// data source.
		/// </summary>
		public bool IsReadOnly => _token.FacetView.DataSource.IsReadOnly(_token, Proxy);

		public bool IsReadOnlyCollection => _token.FacetView.DataSource.IsReadOnlyCollection(_token ,Proxy);

		public bool? IsStructureBuilding => Proxy.DefiningShape?.IsStructureBuilding(_token?.Context?.Method, false);

		public string Name => Proxy.GetName(null, false, null, _token);

		/// <summary>
		/// Keeps each grantable permission type the token is permitted for on the primary entity,
		/// returned by name.
		/// </summary>
		public IEnumerable<string> Permissions => PermissionHelper.GetAllGrantablePermissionTypes(Proxy.Context)
				.Where(t => PermissionHelper.IsPermitted(_token, Proxy?.PrimaryEntity, t))
				.Select(t => t.ToString());

		public ReadOnlyCollectionContext ReadOnlyCollectionContext => Proxy.ReadOnlyCollectionContext;

		public ReadOnlyContext ReadOnlyContext => Proxy.ReadOnlyContext;

		public IEnumerable<string> RootPath => _token?.FacetView?.DataSource?.GetRootPath(_token, Proxy).CheckNull().Select(p => p.Id);

		public string SelectionKey => _selection?.SelectionKey;

		public IEnumerable<string> SelectionKeys => _selection?.SelectionKeys;

		/// <summary>
		/// Falls back to the proxy's own Id when there is no defining shape.
		/// </summary>
		public string ShapeId => Proxy.DefiningShape?.OriginKey ?? Proxy.Id;

		public string StateHint
		{
			get
			{
				var hint = Proxy.PrimaryEntity.GetAttributeValue<string>(
					"application/x-attribute.state-hint");

				// The state hint stored on the primary entity is localized against the token's
				// storage.
				return hint?.AsLocalizable().GetLocalizedDisplayName(
					_token.Context.Storage);
			}
		}

		public string TypeColor => _token.FacetView.DataSource.GetTypeColor(_token, Proxy);

		public string TypeName => null;

		/// <summary>
		/// Combines the parent proxy's Id and this Id; without a parent, the result starts with the
		/// underscore, as in "_42" for Id 42.
		/// </summary>
		public string Uid => $"{_token.FacetView.DataSource.GetParentProxy(_token, Proxy)?.Id}_{Id}";

		public string VersionKey => _selection?.VersionKey;

		/// <summary>
		/// Prefers the selection's facet, otherwise asks the context rules for the primary entity's
		/// facet.
		/// </summary>
		private Facet GetFacet()
			=> _selection?.Facet ?? Proxy?.Context?.Rules?.DetermineFacet(Proxy?.PrimaryEntity);
	}
}
