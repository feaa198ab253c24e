/*
 * Overrides both read-only checks of LegacyElementsDataSource so that they return false for every
 * token and proxy. Elements and their collections are therefore always reported as editable,
 * whatever the base class would decide from its settings.
 */
using System;

using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>
    /// Data source that always provides editable elements (for editing)
    /// </summary>
    public class AlwaysEditableElementsDataSource : LegacyElementsDataSource
    {
        #region Constructor

        public AlwaysEditableElementsDataSource(SettingsBase settings) : base(settings)
        { }
        #endregion

        #region Overrides of LegacyElementsDataSourceBase

        /// <summary>
        /// Neither argument is read, so null tokens or proxies are accepted and still yield false.
        /// </summary>
        public override Boolean IsReadOnly(ContextToken token, ProxyBase proxy)
        {
            return false;
        }


        public override Boolean IsReadOnlyCollection(ContextToken token, ProxyBase proxy)
        {
            return false;
        }

        #endregion
    }
}
