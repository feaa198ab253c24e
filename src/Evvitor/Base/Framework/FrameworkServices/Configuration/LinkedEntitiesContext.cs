/*
 * Relates diagrams and the items linked to them, keeping only links whose type is a key in
 * RelatedFilters. GetInternal and IsEmpty work from either side: a diagram yields its linked items
 * and an item yields its linked diagrams. Adding and removing only work from a diagram context
 * toward an item. Candidates for adding come from a storage search of the filtered item types,
 * minus items already linked. An optional text filter is matched against name or key text
 * attributes and then against the title. A null token or context proxy gives an empty, read-only
 * or refused result rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
	{
	public class LinkedEntitiesContext : RelatedContextBase
		{
		[XmlAttribute]
		[DefaultValue(false)]
		public bool AddNewDisabled { get; set; }

		/// <summary>
		/// AddNewDisabled defaults to false when the attribute is absent, so adding new items is
		/// allowed unless the XML disables it.
		/// </summary>
		[XmlIgnore]
		public override bool CanAddNew => !AddNewDisabled;

		public override bool CanAdd(ContextToken token, ProxyBase contextProxy)
			{
			if (token == null)
				return false;

			if (contextProxy == null)
				return false;

			if (!base.CanAdd(token, contextProxy))
				return false;

			// Only a diagram can take new links, because OnAdd writes through
			// IDiagram.AddLinkedItem. An item context is refused here even though GetInternal can
			// list its diagrams.
			var diagram = contextProxy.PrimaryEntity as IDiagram;
			if (diagram == null)
				return false;

			var rcBehaviour = token.Context?.Behaviours?.ReleaseBehaviour;
			var releaseCycleElementType = rcBehaviour?.GetReleaseCycleElementType(contextProxy.PrimaryEntity);
			// This release rule applies only when the entity has a release-cycle element type and
			// the filters include "OTX_VARIANT". In that case a master entity cannot get new
			// links.
			if (releaseCycleElementType != null && RelatedFilters.ContainsKey("OTX_VARIANT"))
				{
				if (rcBehaviour.IsMaster(contextProxy.PrimaryEntity))
					return false;
				}

			return true;
			}

		public override IEnumerable<ProxyBase> GetCandidates(ContextToken token, ProxyBase contextProxy, string filterText = null, int limit = 0)
			{
			// The private GetCandidates is a lazy iterator, so Take stops the storage scan once
			// limit proxies are found. A limit of 0 or less returns every candidate.
			return limit > 0 ? GetCandidates(token, contextProxy, filterText).Take(limit) : GetCandidates(token, contextProxy, filterText);
			}

		public override bool IsEmpty(ContextToken token, ProxyBase contextProxy)
			{
			if (token == null)
				return true;

			if (contextProxy == null)
				return true;

			var diagram = contextProxy.PrimaryEntity as IDiagram;
			// Empty means that no linked entity has a type listed in RelatedFilters. A context
			// that is neither a diagram nor an item counts as empty.
			if (diagram != null)
				{
				return diagram.GetLinkedItems()
				              .Where(i => RelatedFilters.ContainsKey(i.Type))
				              .IsEmpty();
				}

			var item = contextProxy.PrimaryEntity as IItem;
			return item == null || item.GetLinkedDiagrams()
			                           .Where(d => RelatedFilters.ContainsKey(d.Type))
			                           .IsEmpty();
			}

		protected override IEnumerable<ProxyBase> GetInternal(ContextToken token, ProxyBase contextProxy)
			{
			if (token == null)
				return Enumerable.Empty<ProxyBase>();

			if (contextProxy == null)
				return Enumerable.Empty<ProxyBase>();

			var ent = contextProxy.PrimaryEntity;
			var diagram = ent as IDiagram;
			if (diagram != null)
				{
				// Each linked entity is wrapped in a proxy and passed through
				// GetVersionProxyOrSelf with RelatedDetectFromRole. Null results from either step
				// are dropped, so the list can be shorter than the raw links.
				return diagram.GetLinkedItems()
				              .Where(d => ContainsRelatedFilter(d.Type))
				              .Select(x => ProxyBase.Get(contextProxy.Context, x, null))
				              .Select(p => this.GetVersionProxyOrSelf(p, token, LastVersionStrategy.RelatedDetectFromRole))
				              .ExcludeNullValues();
				}

			var item = ent as IItem;
			if (item != null)
				{
				return item.GetLinkedDiagrams()
				           .Where(d => ContainsRelatedFilter(d.Type))
				           .Select(x => ProxyBase.Get(contextProxy.Context, x, null))
				           .Select(p => this.GetVersionProxyOrSelf(p, token, LastVersionStrategy.RelatedDetectFromRole))
				           .ExcludeNullValues();
				}

			return Enumerable.Empty<ProxyBase>();
			}

		protected override bool IsReadOnlyInternal(ContextToken token, ProxyBase contextProxy)
			{

			if (token == null)
				return true;

			if (contextProxy == null)
				return true;

			// Returns true when the facet view, its data source, or the data source's answer is
			// missing. Otherwise it returns whatever the data source reports. Example: with no
			// DataSource the first test is null != false, which gives true.
			return token?.FacetView?.DataSource?.IsReadOnly(token, contextProxy) != false
			       || token.FacetView.DataSource.IsReadOnly(token, contextProxy);
			}

		protected override OperationResult OnAdd(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy)
			{
			if (token == null || contextProxy == null || relatedProxy == null)
				return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);

			var diagram = contextProxy.PrimaryEntity as IDiagram;
			if (diagram == null)
				return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);

			var item = relatedProxy.PrimaryEntity as IItem;
			if (item == null)
				return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);

			// Linking an item that is already linked is reported as a Warning, not an Error, and
			// the diagram is left unchanged.
			if (!diagram.GetLinkedItems().Contains(item))
				{
				diagram.AddLinkedItem(item);
				}
			else
				{
				return new OperationResult(OperationResultType.Warning, Resources.OpResult_ExistingRelatedEntity);
				}

			return new OperationResult(OperationResultType.Success, Resources.OpResult_ConnectShapeSucceeded);
			}

		protected override OperationResult OnRemove(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy)
			{
			if (token == null || contextProxy == null || relatedProxy == null)
				return new OperationResult(OperationResultType.Error, Resources.OpResult_RemoveFailed);

			var diagram = contextProxy.PrimaryEntity as IDiagram;
			if (diagram == null)
				return new OperationResult(OperationResultType.Error, Resources.OpResult_RemoveFailed);

			var item = relatedProxy.PrimaryEntity as IItem;
			if (item == null)
				return new OperationResult(OperationResultType.Error, Resources.OpResult_RemoveFailed);

			// Removing an item that is not linked is reported as an Error, unlike the duplicate
			// case in OnAdd.
			if (diagram.GetLinkedItems().Contains(item))
				{
				diagram.RemoveLinkedItem(item);
				}
			else
				{
				return new OperationResult(OperationResultType.Error, Resources.OpResult_RemoveFailed);
				}

			return new OperationResult(OperationResultType.Success, Resources.OpResult_RemoveSucceeded);
			}

		private IEnumerable<ProxyBase> GetCandidates(ContextToken token, ProxyBase contextProxy, string filterText = null)
			{
			if (token == null)
				{
				yield break;
				}

			if (contextProxy == null)
				{
				yield break;
				}

			IEntity ent = contextProxy?.PrimaryEntity;
			if (ent == null)
				{
				yield break;
				}

			// The storage search is limited to the item types named by the related filter keys, in
			// their configured order.
			var els = StorageFindEntitiesUtility.FindEntities<IItem>(ent.Storage,
			                                                         typeStringFilter: OrderedRelatedFilters.Select(f => f.Key)
			                                                                                          .ToArray());
			var dia = ent as IDiagram;
			if (dia == null)
				{
				yield break;
				}

			// Items that are already linked are keyed by PrimaryKey so they can be skipped below.
			// Two linked items with the same PrimaryKey would make ToDictionary throw.
			var existingItems = dia.GetLinkedItems()
			                       .Where(d => ContainsRelatedFilter(d.Type))
			                       .ToDictionary(x => x.PrimaryKey, x => x);
			var method = StorageUtility.GetFromApplicationLayerStorage(ent.Storage, als => als.Context.Method);
			foreach (IItem candidate in els)
				{
				if (candidate.Type == null)
					{
					continue;
					}

				// Looks up the candidate's item type in the method taken from the
				// application-layer storage. Items with no type were skipped above.
				IItemType itemType = method.ItemTypes[candidate.Type];
				// Keeps attribute references flagged Name or Key whose attribute type is
				// single-line or multi-line text. Because Where is deferred, this runs again
				// inside each Any call below.
				IEnumerable<AttributeTypeRef> nameAttTypes = itemType.OrderedAttributeTypes.Where(a =>
				                                                                                        {
					                                                                                        IAttributeType aTt = MethodHelper.GetAttributeTypeFromRef(method, a);

					                                                                                        if (a.Kind.HasFlag(KindType.Name)
					                                                                                            || a.Kind.HasFlag(KindType.Key))
						                                                                                        {
						                                                                                        return aTt != null && (aTt.DataType == AttributeDataType.SingleLineText
						                                                                                                               || aTt.DataType == AttributeDataType.MultiLineText);
						                                                                                        }
					                                                                                        return false;
				                                                                                        });

				if (existingItems.ContainsKey(candidate.PrimaryKey))
					{
					continue;
					}

				var proxy = ProxyBase.Get(contextProxy.Context, candidate);
				if (proxy == null)
					{
					continue;
					}

				// Matching ignores case: filterText "ab" accepts an attribute value "CAB". Without
				// filterText, every unlinked candidate with a proxy is yielded.
				if (filterText != null)
					{
						// This piece of code is getting the Attribute's Value from the candidate (IEntity (IAttribute type)-> IAttributeType-> AttributeDataType) and checks if it contains the filterText.
						if (!nameAttTypes.Any(a => (StorageUtility.GetAttributeValue(candidate, a.Key, ExternalServices.GetDataCulture()) ?? string.Empty) /* Using storageUtility so we get the Value of the Attribute and not the ID or the structured name.*/
						                                   .ToString()
						                                   .ToLower()
						                                   .Contains(filterText.ToLower())))
							{
							// If no name or key attribute matches, the title is tried next. A
							// candidate whose title is null is then skipped.
							if (GetTitle(proxy)?.ToLower().Contains(filterText.ToLower()) != true)
								continue;
							}
					}

				yield return proxy;
				}
			}
		}
	}
