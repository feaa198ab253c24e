/*
 * Holds the links and icon links a link widget shows, exactly as passed to its constructor,
 * together with the widget's primary entity.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.BehaviourProviders.Widgets.BusinessObjects
{
	public class LinkWidgetData
	{
		public LinkWidgetData(ProxyBase widgetProxy, FrameworkServices.Configuration.Rules.FacetViewSelection contextSelection, 
                                LinksValue data, LinksValue iconData)
        {
            // Both link sets are stored as given, so a null argument shows up as a null property.
            _widgetEntity = widgetProxy.PrimaryEntity;
			Data = data;
            _iconData = iconData;
        }
        
		public LinksValue Data { get; }

        public LinksValue IconData => _iconData;

        private LinksValue _iconData;
        private IEntity _widgetEntity;
    }
}
