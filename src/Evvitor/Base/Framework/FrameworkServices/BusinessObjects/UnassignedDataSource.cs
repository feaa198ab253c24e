namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
	using Evvitor.Base.Framework.BusinessObjects;
	using Evvitor.Base.Framework.Configuration;
	using Evvitor.Base.Framework.Exceptions;
	using Evvitor.Base.Framework.FrameworkServices.Configuration;
	using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.Services;
	using Evvitor.Base.Framework.Storage;
	using System;
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>
	/// The orphan data source implementation.
	/// </summary>
	public class UnassignedDataSource : ElementsDataSource
	{
		/// <summary>
		/// Constructor to create a new instance of type <see cref="UnassignedDataSource"/>.
		/// </summary>
		public UnassignedDataSource(SettingsBase settings)
			: base(settings)
		{
		}

		#region // Public Methods

		/// <summary>
		/// Inserts a new element into the given orphan node.
		/// </summary>
		/// <param name="token">The context token.</param>
		/// <param name="type">The type of the element to create identified by its logical type name or its API name.</param>
		/// <param name="title">The title of the element to create</param>
		/// <param name="proxy">The current selected proxy</param>
		/// <returns>The proxy to the new element or null when the operation was not successful.</returns>
		public override ProxyBase Insert(ContextToken token, ProxyBase proxy, string type, string title)
		{
			// If token validation fails, this returns null instead of throwing.
			if (!this.TryValidateToken(token, true, false))
			{
				return null;
			}

			if (string.IsNullOrWhiteSpace(type))
			{
				// A blank type throws, while a type that may not be inserted returns null.
				throw new ParameterException("type", "Insert");
			}

			// Check
			if (!this.CanInsert(token, proxy, type))
			{
				return null;
			}

			// The element is placed under the proxy only if that proxy belongs to this node;
			// otherwise it is inserted at the orphan root.
			ProxyBase result = this.InsertInternal(token, this.IsContainedInThis(token, proxy) ? proxy : null, type, title);

			if (result != null)
			{
				// Only a successfully created proxy gets its permission redirect.
				result.SetPermissionRedirectForNewProxy();
			}

			return result;
		}

		/// <summary>
		/// Removes the given element from this orphan node.
		/// </summary>
		/// <param name="token">The context token.</param>
		/// <param name="proxy">The proxy of the element to remove.</param>
		/// <returns>True when the operation was successful; otherwise false.</returns>
		public override bool Remove(ContextToken token, ProxyBase proxy)
		{
			return base.Remove(token, proxy);
		}

		#endregion // Public Methods

		#region // Protected Methods

		/// <summary>
		/// Checks if the given proxy can be moved under the given parent proxy without
		/// really executing any operation.
		/// </summary>
		/// <param name="token">The context token.</param>
		/// <param name="proxy">The proxy of the element to check.</param>
		/// <returns>True when the operation is possible; otherwise false.</returns>
		protected override bool CanChangeParentInternal(ContextToken token, ProxyBase proxy)
		{
			if (!this.TryValidateToken(token, true, false))
			{
				return false;
			}

			// Check existence
			if (proxy == null)
			{
				return false;
			}

			// Check editing rights
			if (token.User?.IsPrivileged ?? false)
			{
				// Privileged users skip the facet edit right and the release checks.
				return true;
			}

			if (!this.Facet.UserCanEdit)
			{
				return false;
			}

			if (token.Context.Behaviours.ReleaseBehaviour is ReleaseCycleBehaviourBase behaviour)
			{
				IEntity parent = this.GetParentEntity(token, proxy);
				if (parent != null)
				{
					// Elements under a parent whose collection is fully read-only cannot be moved.
					if (parent.GetAttributeValue<ReadOnlyCollectionContext>("application/x-attribute.readonly-collection-context") == ReadOnlyCollectionContext.All)
					{
						return false;
					}
				}

				IItem container = behaviour.GetElementContainer(proxy.PrimaryEntity);

				// The move is allowed when the element has a container, or when it is not expected
				// to have one.
				return container != null || !behaviour.HasElementContainer(proxy.PrimaryEntity);
			}

			// In the end it is always possible
			return true;
		}

		/// <summary>
		/// Checks if an element can be moved within this node by checking the filter attribute
		/// of the current view.
		/// </summary>
		/// <param name="token">The context token.</param>
		/// <param name="proxy">The possible parent proxy</param>
		/// <param name="type">The logical type name.</param>
		/// <returns>True when its possible, otherwise false.</returns>
		protected override bool CanInsertInternal(ContextToken token, ProxyBase proxy, string type)
		{
			// Proceed only if a filter is available
			return !token.FacetView.AllTypeFilters.IsNotEmpty() || token.FacetView.AllTypeFilters.Contains(type);
		}

		/// <summary>
		/// Gets all the proxies of this orphan node unconditionally. No security check needs to be done here
		/// because it was already performed at the parent level. Methods, methods entries, methods groups, and so on, are excluded.
		/// </summary>
		/// <param name="token">The context token.</param>
		/// <param name="proxy">The possible parent proxy</param>
		/// <param name="paging">The paging parameters.</param>
		/// <param name="sorting">The sorting parameters.</param>
		/// <param name="filter">The view filter.</param>
		/// <param name="lastVersionStrategy">The last version strategy.</param>
		/// <returns>The collection of all proxies (elements) that are available without any paging.</returns>
		protected override IEnumerable<ProxyBase> GetProxiesInternal(ContextToken token, ProxyBase proxy, Paging paging, IEnumerable<OrderByAttribute> sorting, ViewFilter filter, LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)
		{
			// Check if the orphans root shall be returned.
			if (proxy == null)
			{
				// A null proxy means the orphan root, and its children are the orphans themselves.
				return this.GetOrphans(token);
			}

			// Structure nodes are left out. The paging and the lastVersionStrategy are passed on
			// to the base class.
			return base.GetProxiesInternal(token, proxy, paging, sorting, filter, lastVersionStrategy).Where(p => !p.IsStructureNode);
		}

		#endregion // Protected Methods
	}
}
