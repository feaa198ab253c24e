/*
 * Chart widget view model that reads its display settings from the widget's primary entity and
 * carries the data series supplied by the caller. Every property except Data reads its attribute
 * afresh with invariant culture on each access. As a result nothing is cached, and changes to the
 * entity show up at the next read.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;
using System.Collections.Generic;
using System.Globalization;

namespace Evvitor.Base.Framework.BehaviourProviders.Widgets.BusinessObjects
{
	public class ChartWidgetData
	{
		#region ChartWidgetData members

		#region Private members

		/// <summary>
		/// Attribute names on the widget entity; Colors reads the five color attributes in numeric
		/// order.
		/// </summary>
		private const string _chartColorAttribute1 = "ATX_WIDGET_CHART_COLOR_1";
		private const string _chartColorAttribute2 = "ATX_WIDGET_CHART_COLOR_2";
		private const string _chartColorAttribute3 = "ATX_WIDGET_CHART_COLOR_3";
		private const string _chartColorAttribute4 = "ATX_WIDGET_CHART_COLOR_4";
		private const string _chartColorAttribute5 = "ATX_WIDGET_CHART_COLOR_5";
		private const string _chartRotateAttribute = "ATX_WIDGET_CHART_ROTATE";
		private const string _chartShowAxisAttribute = "ATX_WIDGET_CHART_SHOW_AXIS";
		private const string _chartShowLabelAttribute = "ATX_WIDGET_CHART_SHOW_LABEL";
		private const string _chartShowLegendAttribute = "ATX_WIDGET_CHART_SHOW_LEGEND";
		private const string _chartTypeAttribute = "ATX_WIDGET_CHART_TYPE";
		/// <summary>
		/// Set once from the proxy's primary entity; every attribute read goes through it.
		/// </summary>
		private IEntity _widgetEntity;

		#endregion Private members

		#region Public constructors

		/// <summary>
		/// Only the proxy's primary entity and the series are kept. The proxy must not be null,
		/// since its primary entity is read here.
		/// </summary>
		public ChartWidgetData(ProxyBase widgetProxy, FacetViewSelection contextSelection, DataSeries series)
		{
			_widgetEntity = widgetProxy.PrimaryEntity;
			Data = series;
		}

		#endregion Public constructors

		#region Public properties

		public string ChartType
		{
			get
			{
				return StorageUtility.GetAttributeValue<string>(_widgetEntity, _chartTypeAttribute, CultureInfo.InvariantCulture);
			}
		}
		/// <summary>
		/// Always returns exactly five entries, in attribute order 1 to 5, with no filtering, so a
		/// consumer gets positional colors even when some are unset. A new list is built on every
		/// access.
		/// </summary>
		public IEnumerable<string> Colors
		{
			get
			{
				var colors = new List<string>();
				var color1 = StorageUtility.GetAttributeValue<string>(_widgetEntity, _chartColorAttribute1, CultureInfo.InvariantCulture);
				var color2 = StorageUtility.GetAttributeValue<string>(_widgetEntity, _chartColorAttribute2, CultureInfo.InvariantCulture);
				var color3 = StorageUtility.GetAttributeValue<string>(_widgetEntity, _chartColorAttribute3, CultureInfo.InvariantCulture);
				var color4 = StorageUtility.GetAttributeValue<string>(_widgetEntity, _chartColorAttribute4, CultureInfo.InvariantCulture);
				var color5 = StorageUtility.GetAttributeValue<string>(_widgetEntity, _chartColorAttribute5, CultureInfo.InvariantCulture);
				colors.Add(color1);
				colors.Add(color2);
				colors.Add(color3);
				colors.Add(color4);
				colors.Add(color5);
				return colors;
			}
		}
		public DataSeries Data
		{
			get;
		}
		/// <summary>
		/// Boolean flags like this one are converted from the stored attribute value with invariant
		/// culture on every access.
		/// </summary>
		public bool Rotate
		{
			get
			{
				return StorageUtility.GetAttributeValue<bool>(_widgetEntity, _chartRotateAttribute, CultureInfo.InvariantCulture);
			}
		}
		public bool ShowAxis
		{
			get
			{
				return StorageUtility.GetAttributeValue<bool>(_widgetEntity, _chartShowAxisAttribute, CultureInfo.InvariantCulture);
			}
		}
		public bool ShowLabel
		{
			get
			{
				return StorageUtility.GetAttributeValue<bool>(_widgetEntity, _chartShowLabelAttribute, CultureInfo.InvariantCulture);
			}
		}
		public bool ShowLegend
		{
			get
			{
				return StorageUtility.GetAttributeValue<bool>(_widgetEntity, _chartShowLegendAttribute, CultureInfo.InvariantCulture);
			}
		}

		#endregion Public properties

		#endregion ChartWidgetData members
	}
}
