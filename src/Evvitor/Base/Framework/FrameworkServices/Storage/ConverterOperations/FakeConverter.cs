/*
 * Generates a configured number of fake elements in one facet as a storage conversion step. The
 * constructor reads every option from the operation settings. Run then resolves the facet and its
 * view, builds an administrator context token for the system user, and optionally looks up a
 * parent element. It hands all of this to ProxyFaker, passing through as flags whether attributes,
 * relations and content are faked.
 */
using System.Threading;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects.Base;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    /// <summary>
    /// Creates fake elements of a facet, optionally below a given parent.
    /// </summary>
    public class FakeConverter : StorageConverter.CustomStorageOperationBase
    {
        private readonly IContext _context;
        private readonly int _count;
        private readonly string _elementType;
        private readonly string _facet;
        private readonly bool _fakeAttributes;
        private readonly bool _fakeContent;
        private readonly bool _fakeRelations;
        private readonly string _parent;
        private readonly string _view;

        /// <summary>
        /// Initializes a new instance of the <see cref="FakeConverter"/> class.
        /// </summary>
        /// <param name="context">A complete context.</param>
        /// <param name="settings">settings of the <see cref="FakeConverter"/> operation</param>
        public FakeConverter(IContext context, StorageConverter.OperationSetting settings)
        {
            _context = context ?? throw new System.ArgumentNullException(nameof(context));
            // With null settings, or for any key that is absent, fields keep their defaults: null
            // strings, a count of zero and false flags. A zero count later makes Run return false
            // without faking anything.
            if (settings != null)
            {
                _parent = settings.TryGetValue("Parent", out KeyValueSetting keyValueSetting) ? keyValueSetting.Value : null;
                _facet = settings.TryGetValue("Facet", out keyValueSetting) ? keyValueSetting.Value : null;
                _elementType = settings.TryGetValue("ElementType", out keyValueSetting) ? keyValueSetting.Value : null;
                _view = settings.TryGetValue("View", out keyValueSetting) ? keyValueSetting.Value : null;
                _count = settings.TryGetValue("Count", out keyValueSetting) ? keyValueSetting.ValueToInt() : 0;
                _fakeAttributes = settings.TryGetValue("FakeAttributes", out keyValueSetting) && keyValueSetting.ValueToBool();
                _fakeRelations = settings.TryGetValue("FakeRelations", out keyValueSetting) && keyValueSetting.ValueToBool();
                _fakeContent = settings.TryGetValue("FakeContent", out keyValueSetting) && keyValueSetting.ValueToBool();
            }
        }

        /// <summary>
        /// Runs the specified operation.
        /// </summary>
        /// <param name="storage">The storage.</param>
        /// <param name="options">The options.</param>
        /// <returns></returns>
        public override bool Run(IStorage storage, StorageConverter.ConverterOptions options)
        {
            // The facet name is checked before the count. Run returns true only after both the
            // facet lookup and the positive-count check pass.
            if (!_context.Facets.TryGetValue(_facet, out BusinessObjects.Facet facet))
            {
                return false;
            }

            if (_count <= 0)
            {
                return false;
            }

            // An unknown view name falls back to the facet's default view instead of failing.
            if (!facet.Type.FacetViews.TryGetValue(_view, out FacetView facetView))
            {
                facetView = facet.DefaultFacetView;
            }

            var fk = new ProxyFaker(_count, _fakeAttributes, _fakeRelations, _fakeContent, options.EventLog);
            // The token uses the administrator role, the system user read from the context's
            // storage and CancellationToken.None.
            var token = ContextToken.CreateContextToken(facet, _context, Role.Administrator, _context.Storage.GetSystemUser(), facetView, CancellationToken.None);
            ProxyBase parentProxy = null;
            // A blank or whitespace Parent setting leaves parentProxy null. Otherwise the parent
            // is looked up by that string through the chosen view's data source.
            if (!string.IsNullOrWhiteSpace(_parent))
            {
                parentProxy = token.FacetView.DataSource.GetProxy(token, _parent);
            }

            // _elementType is passed as read and is null when the ElementType setting is missing.
            fk.Fake(token, parentProxy, _elementType);

            return true;
        }
    }
}
