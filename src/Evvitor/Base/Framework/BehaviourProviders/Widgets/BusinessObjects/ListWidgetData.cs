/*
 * List widget view model over the widget's primary entity and a caller-supplied set of links.
 * Limit, ShowAttributes and Type come straight from entity attributes on every access. A caller
 * can override the four facet and facet-view names in memory. HasMoreItems is a plain flag that
 * the caller sets.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.Framework.BusinessObjects;
using System.Globalization;

namespace Evvitor.Base.Framework.BehaviourProviders.Widgets.BusinessObjects
{
	public class ListWidgetData
	{
		#region ListWidgetData members

		#region Private members

		private const string _facetAttribute = "ATX_WIDGET_LIST_FACET_LIST";
		private const string _facetViewAttribute = "ATX_WIDGET_LIST_FACETVIEW_LIST";
		private const string _limitAttribute = "ATX_WIDGET_LIST_LIMIT";
		private const string _showAttributeAttribute = "ATX_WIDGET_LIST_SHOW_ATTRIBUTES";
		private const string _showMoreFacetAttribute = "ATX_WIDGET_LIST_SHOW_MORE_FACET_LIST";
		private const string _showMoreFacetViewAttribute = "ATX_WIDGET_LIST_SHOW_MORE_FACETVIEW_LIST";
		private const string _typeAttribute = "ATX_WIDGET_LIST_TYPE";
		/// <summary>
		/// Override fields for the name properties; null means the entity attribute is used.
		/// </summary>
		private string _facetName;
		private string _facetViewName;
		private string _showMoreFacetName;
		private string _showMoreFacetViewName;
		private IEntity _widgetEntity;

		#endregion Private members

		#region Public constructors

		public ListWidgetData(ProxyBase widgetProxy, FacetViewSelection contextSelection, LinksValue data)
		{
			_widgetEntity = widgetProxy.PrimaryEntity;
			Data = data;
		}

		#endregion Public constructors

		#region Public properties

		public LinksValue Data
		{
			get;
		}
		/// <summary>
		/// The setter's value takes precedence, and setting it back to null restores the stored
		/// attribute value. FacetViewName and the two show-more names follow the same pattern.
		/// </summary>
		public string FacetName
		{
			get
			{
				return _facetName ?? StorageUtility.GetAttributeValue<string>(_widgetEntity, _facetAttribute, CultureInfo.InvariantCulture);
			}
			set
			{
				_facetName = value;
			}
		}
		public string FacetViewName
		{
			get
			{
				return _facetViewName ?? StorageUtility.GetAttributeValue<string>(_widgetEntity, _facetViewAttribute, CultureInfo.InvariantCulture);
			}
			set
			{
				_facetViewName = value;
			}
		}
		/// <summary>
		/// Not derived from the entity or from Data; it stays false until a caller sets it.
		/// </summary>
		public bool HasMoreItems
		{
			get;
			set;
		}
		/// <summary>
		/// Read as an integer with invariant culture, so a stored value such as 10 gives 10
		/// regardless of the current culture.
		/// </summary>
		public int Limit
		{
			get
			{
				return StorageUtility.GetAttributeValue<int>(_widgetEntity, _limitAttribute, CultureInfo.InvariantCulture);
			}
		}
		public bool ShowAttributes
		{
			get
			{
				return StorageUtility.GetAttributeValue<bool>(_widgetEntity, _showAttributeAttribute, CultureInfo.InvariantCulture);
			}
		}
		/// <summary>
		/// Names the facet used for showing more items; it can be overridden like FacetName.
		/// </summary>
		public string ShowMoreFacetName
		{
			get
			{
				return _showMoreFacetName ?? StorageUtility.GetAttributeValue<string>(_widgetEntity, _showMoreFacetAttribute, CultureInfo.InvariantCulture);
			}
			set
			{
				_showMoreFacetName = value;
			}
		}
		public string ShowMoreFacetViewName
		{
			get
			{
				return _showMoreFacetViewName ?? StorageUtility.GetAttributeValue<string>(_widgetEntity, _showMoreFacetViewAttribute, CultureInfo.InvariantCulture);
			}
			set
			{
				_showMoreFacetViewName = value;
			}
		}
		public string Type
		{
			get
			{
				return StorageUtility.GetAttributeValue<string>(_widgetEntity, _typeAttribute, CultureInfo.InvariantCulture);
			}
		}

		#endregion Public properties

		#endregion ListWidgetData members
	}
}
