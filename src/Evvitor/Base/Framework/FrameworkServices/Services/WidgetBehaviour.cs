/*
 * Returns widget data by loading the widget item through its origin key, wrapping it in a
 * ProxyBase and asking the provider configured for its primary entity type. A step that finds
 * nothing returns an error result holding false and a generic message. The settings object is kept
 * exactly as it was passed to the constructor.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Services
{
    public class WidgetBehaviour : BehaviourBase
    {
        private WidgetBehaviourSetting _settings;

        public WidgetBehaviour(IContext context, WidgetBehaviourSetting settings)
            : base(context) =>
            this.InitializeSettings(settings);

        public OperationDataResult<object> GetWidgetData(string widgetKey, FacetViewSelection selection)
        {
            // The context comes from the selection's token; without it there is no storage from
            // which to load the widget.
            var context = selection.Token.Context;
            if (context == null)
            {
                return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_ActionCouldNotBePerformed);
            }

            // The widget key is treated as an origin key; a key that loads nothing produces the
            // error result.
            var item = selection.Token.Context.Storage.LoadByOriginKey<IItem>(widgetKey);
            if (item == null)
            {
                return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_ActionCouldNotBePerformed);
            }

            return this.GetWidgetData(ProxyBase.Get(selection.Token.Context, item), selection);
        }

        /// <summary>
        /// Providers are looked up by proxy.PrimaryEntity.Type. A type that is missing from the
        /// map, or mapped to null, produces the error result; otherwise the provider's result is
        /// returned as it is.
        /// </summary>
        public OperationDataResult<object> GetWidgetData(ProxyBase proxy, FacetViewSelection selection)
        {
            if (!this._settings.Types.ContainsKey(proxy.PrimaryEntity.Type))
            {
                return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_ActionCouldNotBePerformed);
            }

            var widgetProvider = this._settings.Types[proxy.PrimaryEntity.Type]?.GetInstance(null);

            if (widgetProvider == null)
            {
                return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_ActionCouldNotBePerformed);
            }

            return widgetProvider.GetData(proxy, selection);
        }

        private void InitializeSettings(WidgetBehaviourSetting settings)
        {
            // With null settings, _settings stays null.
            if (settings == null)
            {
                return;
            }

            this._settings = settings;
        }
    }
}
