/*
 * Provides a text-box facet filter over one configured attribute: the constructor resolves the
 * attribute once, GetCandidates lists the distinct values of that attribute on the proxies the
 * current filter text matches, and GetViewFilter turns comma-separated text into "contains"
 * filters on the attribute key. If the attribute cannot be resolved, every method except
 * IsApplicable yields nothing or null.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects.FacetViewFilters
{
	public class AttributeFilter : IFacetViewFilter
	{
		/// <summary>
		/// Set only by the constructor; stays null when the "Attribute" setting is missing, blank
		/// or unknown, which disables candidates and view filters.
		/// </summary>
		private readonly IAttributeType _relatedAttribute;

		public AttributeFilter(IContext context, FacetViewFilterSetting setting)
		{
			if (setting.TryGetValue("Attribute", out var value))
			{
				string attributeKey = value.Value;
				if (!string.IsNullOrWhiteSpace(attributeKey))
				{
					// Keys with this prefix are checked first, so they never reach the storage or
					// method lookups below.
					if (attributeKey?.StartsWith("application/x-property", StringComparison.OrdinalIgnoreCase) == true)
					{
						_relatedAttribute = new ApplicationAttributeType(attributeKey, typeof(string), null, 0f, 0f, int.MaxValue);
					}
					else if (StorageAttributes.IsApplicationAttribute(attributeKey))
					{
						_relatedAttribute = StorageAttributes.GetApplicationAttributeType(attributeKey);
					}
					else if (context.Method.AttributeTypes.TryGetValue(attributeKey, out IAttributeType attributeType))
					{
						_relatedAttribute = attributeType;
					}
				}
			}
		}

		public FacetViewFilterType FilterType => FacetViewFilterType.TextBox;

		public IEnumerable<FacetViewFilterCandidate> GetCandidates(FacetViewSelection selection, string filterText)
		{
			List<FacetViewFilterCandidate> list = Enumerable.Empty<FacetViewFilterCandidate>().ToList();
			if (selection == null)
			{
				return list;
			}
			if (_relatedAttribute == null)
			{
				return Enumerable.Empty<FacetViewFilterCandidate>();
			}
			// The same text that builds the final filter narrows the proxies, so candidates
			// reflect what the typed text would match.
			ViewFilter viewFilter = GetViewFilter(selection.Token, filterText);
			IEnumerable<ProxyBase> proxies = selection.FacetView.DataSource.GetProxies(selection.Token, FacetViewFilterUtility.ValidateProxy(selection), null, null, viewFilter, LastVersionStrategy.DetectFromRole);
			// Invariant-culture attributes are read culturally neutral, the others in the data
			// culture; null attributes or values are dropped, and DistinctBy keeps the first
			// attribute for each value string.
			foreach (IAttribute item in proxies.Select((ProxyBase p) => p.PrimaryEntity.GetAttribute(_relatedAttribute.Key, _relatedAttribute.IsInvariantCulture ? CultureInfo.InvariantCulture : ExternalServices.GetDataCulture()))
				.Where((IAttribute a) => a?.Value != null)
				.DistinctBy((IAttribute a) => a.Value.ToString()))
			{
				list.Add(new FacetViewFilterCandidate(item.Value.ToString(), StorageUtility.GetAttributeValueForDisplay(item.Entity, item.Type, null, null)));
			}
			return list.OrderBy((FacetViewFilterCandidate r) => r.Title);
		}

		public IEnumerable<FacetViewFilterCandidate> GetSuggestions(FacetViewSelection selection)
		{
			return GetCandidates(selection, null);
		}

		public ViewFilter GetViewFilter(ContextToken token, string value)
		{
			if (string.IsNullOrWhiteSpace(value))
			{
				return null;
			}
			if (_relatedAttribute == null)
			{
				return null;
			}
			// Parts are not trimmed: "red, blue" yields "red" and " blue" and becomes an Or of two
			// Contains filters, while "red" alone gives a single filter.
			string[] array = value.Split(',');
			if (array.Length == 0)
			{
				return null;
			}
			if (LinqUtility.One(array))
			{
				return new ViewAttributeFilter(_relatedAttribute.Key, array.FirstOrDefault(), ViewAttributeFilter.ViewAttributeFilterOperator.Contains);
			}
			return new Or(from v in array
				select new ViewAttributeFilter(_relatedAttribute.Key, v, ViewAttributeFilter.ViewAttributeFilterOperator.Contains));
		}

		/// <summary>
		/// Offered for every context, unlike the other filters.
		/// </summary>
		public bool IsApplicable(ContextToken token)
		{
			return true;
		}
	}
}
