using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>
    /// Optimizes on "MyInfo" queries by using a combined query. If the used storage provider supports
    /// the <see cref="MyInfoCountArgs"/> command, the combined query is executed, if the storage does
    /// not support this command, the default count query of the <see cref="GridDataSource"/> class
    /// is executed.
    ///
    /// If the setting <c>UseDaySpan</c> is set to 1, the data source will load all entites that
    /// are new since the defined date span in the menu profiles property Filter.Settings.IsNewInDays
    /// (default is 7 days).
    /// </summary>
    public class FastMyInfoCountGridElementsDataSource : GridDataSource
    {
        /// <summary>
        /// Taken from the "UseDaySpan" setting; absent or false means no day span.
        /// </summary>
        private readonly bool _useDaySpan;

        public FastMyInfoCountGridElementsDataSource(SettingsBase settings)
            : base(settings)
        {
            _useDaySpan = settings.TryGetValue("UseDaySpan", out var useDaySpanSetting) &&
                          useDaySpanSetting.ValueToBool();
        }

        internal override int GetCountInternal(ContextToken token, ViewFilter filter)
        {
            // Asks the storage provider which commands it supports before trying the combined
            // count query.
            var commandSupportArgs = new EntityQuerySupport();
            var response = token.Context.Storage
                .Execute(commandSupportArgs);

            // The combined query is used only if the support query succeeded and lists
            // IMyInfoCountArgs; otherwise the regular count runs.
            if (response && commandSupportArgs.SupportedCommandTypes.Contains(typeof(IMyInfoCountArgs)))
            {
                var myInfoArgs = new MyInfoCountArgs
                {
                    AssignedTo = token.User,
                    TypeStringFilter = token.FacetView.PrimaryTypeFilters.Select(p => p.Key),
                    DaySpan = _useDaySpan ? token.Context.Properties.GetValue<int>("Filter.Settings.IsNewInDays") : 0
                };
                var result = token.Context.Storage.Execute(myInfoArgs);

                // A failed combined query reports zero items and does not fall back to the regular
                // count.
                if (!result)
                    return 0;

                return myInfoArgs.Count;
            }
            
            return base.GetCountInternal(token, filter);
        }
    }
}
