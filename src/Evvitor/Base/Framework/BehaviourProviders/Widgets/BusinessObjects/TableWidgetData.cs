/*
 * Table widget view model that exposes the widget entity's table settings plus the context key of
 * the current facet view selection. Each settings property re-reads its attribute with invariant
 * culture on every access. The selection is kept as given and may be null.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System.Globalization;

namespace Evvitor.Base.Framework.BehaviourProviders.Widgets.BusinessObjects
{
	public class TableWidgetData
	{
		#region TableWidgetData members

		#region Private members

		private const string _clickTargetAttribute = "ATX_WIDGET_TABLE_CLICK_TARGET";
		private const string _customAttribute = "ATX_WIDGET_TABLE_CUSTOM";
		private const string _facetAttribute = "ATX_WIDGET_TABLE_FACET";
		private const string _facetViewAttribute = "ATX_WIDGET_TABLE_FACETVIEW";
		private const string _limitAttribute = "ATX_WIDGET_TABLE_LIMIT";
		private const string _typeAttribute = "ATX_WIDGET_TABLE_TYPE";
		/// <summary>
		/// Kept only to supply ContextKey; it may be null.
		/// </summary>
		private readonly FacetViewSelection _contextSelection;
		private readonly IEntity _widgetEntity;
		private readonly ProxyBase _widgetProxy;

		#endregion Private members

		#region Public constructors

		/// <summary>
		/// The proxy must not be null, because its primary entity is captured here. If the proxy
		/// later returns a different PrimaryEntity, this object does not pick it up.
		/// </summary>
		public TableWidgetData(ProxyBase widgetProxy, FacetViewSelection contextSelection)
		{
			_widgetProxy = widgetProxy;
			_widgetEntity = _widgetProxy.PrimaryEntity;
			_contextSelection = contextSelection;
		}

		#endregion Public constructors

		#region Public properties

		/// <summary>
		/// Returned as a plain string; interpreting the target is left to the consumer.
		/// </summary>
		public string ClickTarget
		{
			get
			{
				return StorageUtility.GetAttributeValue<string>(_widgetEntity, _clickTargetAttribute, CultureInfo.InvariantCulture);
			}
		}
		public string ContextKey
		{
			get
			{
				// Null when no selection was passed, instead of throwing.
				return _contextSelection?.ContextKey;
			}
		}
		public string Custom
		{
			get
			{
				return StorageUtility.GetAttributeValue<string>(_widgetEntity, _customAttribute, CultureInfo.InvariantCulture);
			}
		}
		public string FacetName
		{
			get
			{
				return StorageUtility.GetAttributeValue<string>(_widgetEntity, _facetAttribute, CultureInfo.InvariantCulture);
			}
		}
		public string FacetViewName
		{
			get
			{
				return StorageUtility.GetAttributeValue<string>(_widgetEntity, _facetViewAttribute, CultureInfo.InvariantCulture);
			}
		}
		/// <summary>
		/// Integer limit read with invariant culture on each access.
		/// </summary>
		public int Limit
		{
			get
			{
				return StorageUtility.GetAttributeValue<int>(_widgetEntity, _limitAttribute, CultureInfo.InvariantCulture);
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

		#endregion TableWidgetData members
	}
}
