/*
 * Lists stereotypes in a grid and lets one be removed only when the storage search finds no
 * diagram or item carrying its id in the "ATX_STEREO_TYPE" attribute. OnInitialized collects the
 * diagram and item types that declare that attribute, and CanRemoveInternal searches those types
 * with a one-entry page.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class StereoTypeDataSource : GridDataSource
    {
        #region Public Constructors
        
        public StereoTypeDataSource(SettingsBase settings) : base(settings)
        {
        }

        #endregion Public Constructors

        #region Protected Methods

        protected override bool? CanRemoveInternal(ContextToken token, ProxyBase proxy)
        {
            var result = base.CanRemoveInternal(token, proxy);

            // Only an explicit false from the base ends the check; true or null still lead to the
            // search.
            if (result == false)
            {
                return false;
            }

            var finder = token.Context.Storage;
            // For id "S1" the search text is "*S1*", in invariant culture only; one hit is enough
            // to block removal, which is why the page size is 1.
            var diagrams = finder.FindEntities<IDiagram, IItem>(
                null,
                _types,
                _attributeTypes,
                new[] { CultureInfo.InvariantCulture },
                "*" + proxy.Id + "*",
                null,
                _paging,
                null,
                PermissionType.OpenElement);

            return diagrams.IsEmpty();
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // Clearing first keeps a repeated initialization from adding the same types twice;
            // Union also merges a key declared as both a diagram type and an item type.
            _types.Clear();
            _types.AddRange(
                Context.Method.DiagramTypes
                    .Where(d => d.Value.AttributeTypeRefs.ContainsKey(STEREO_TYPE_ATTRIBUTE))
                    .Select(d => d.Key)
                    .Union(Context.Method.ItemTypes
                        .Where(i => i.Value.AttributeTypeRefs.ContainsKey(STEREO_TYPE_ATTRIBUTE))
                        .Select(i => i.Key)));
        }

        #endregion Protected Methods

        #region Private Fields

        private const string STEREO_TYPE_ATTRIBUTE = "ATX_STEREO_TYPE";
        private readonly List<string> _attributeTypes = StorageUtility.YieldThis(STEREO_TYPE_ATTRIBUTE).ToList();
        private readonly Paging _paging = new Paging { PageSize = 1 };
        private readonly List<string> _types = new List<string>();

        #endregion Private Fields
    }
}
