/*
 * Instantiates a view-content action from a configured type name and runs it against a facet view
 * selection built from configured keys. The constructor reads every setting once. For each run,
 * GetSelections turns those settings into a FacetViewSelection and optional dialog selections. The
 * per-entity Run resolves the facet from the entity when none is configured and substitutes the
 * entity's origin key into the keys. The storage-wide Run passes no origin key and relies on the
 * configured facet. Both return true only when the action's Execute reports Success, and they
 * check CanExecute first unless SkipCanExecuteCheck is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

// ReSharper disable once CheckNamespace
namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class ExecuteViewContentAction : CustomOperationBase
    {
        /// <summary>
        /// Placeholder that GetSelections replaces in every key with the entity's origin key;
        /// because ContextKey defaults to this value, a missing ContextKey setting makes the
        /// context key the origin key itself.
        /// </summary>
        private const string ORIGIN_KEY_REPLACEMENT = "[OriginKeyReplacement]";
        private readonly string           _action;
        private readonly IContext         _context;
        private readonly string           _contextKey;
        private readonly Facet            _dialogSelectionFacet;
        private readonly FacetView        _dialogSelectionFacetView;
        private readonly HashSet<string>  _dialogSelectionKeys;
        private readonly Facet            _facet;
        private readonly FacetView        _facetView;
        private readonly Role?            _role;
        private readonly HashSet<string>  _secondaryKeys;
        private readonly string           _selectionKey;
        private readonly bool             _skipCanExecuteCheck;
        private readonly IUser            _user;
        private readonly string           _variantKey;
        private readonly string           _versionKey;

        public
            ExecuteViewContentAction(IContext context, OperationSetting settings)
        {
            _context = context;
            // Action is the only required setting; every other setting has a null or fallback
            // default.
            if (!settings.TryGetValue("Action", out var setting))throw new ArgumentException("Missing \"Action\" parameter in converter ExecuteViewContentAction");
            _action = setting.Value;
            _role = (settings.TryGetValue("Role", out setting)                                               ? setting.GetValue<Role?>()                 : (Role?) null);
            // When no User setting is given, _user stays null and GetSelections falls back to the
            // storage's system user.
            if (settings.TryGetValue("User", out setting))_user                                       = StorageUtility.LoadByOriginKey<IUser>(context.Storage, setting.Value);
            // An unknown facet name leaves _facet null, which makes the per-entity Run determine
            // the facet from the entity's rules instead.
            if (settings.TryGetValue("Facet", out setting))          _facet                           = context.Facets.TryGetValue(setting.Value, out var facet) ? facet                                              : null;
            // The view name is looked up only among the views of the resolved facet's type, so
            // FacetView is ignored without a valid Facet.
            if (_facet          != null && settings.TryGetValue("FacetView", out setting)) _facetView = _facet.Type.FacetViews.TryGetValue(setting.Value, out var facetView) ? facetView                                    : null;
            _contextKey                 = (settings.TryGetValue("ContextKey", out setting)                          ? setting.Value                             : ORIGIN_KEY_REPLACEMENT);
            _selectionKey   = (settings.TryGetValue("SelectionKey", out setting)                        ? setting.Value             : null);
            _variantKey     = (settings.TryGetValue("VariantKey", out setting)                          ? setting.Value             : null);
            _versionKey                 = (settings.TryGetValue("VersionKey", out setting)                          ? setting.Value                             : null);
            // SecondaryKeys holds several keys in one value, split into a set; each is
            // placeholder-substituted separately.
            _secondaryKeys              = (settings.TryGetValue("SecondaryKeys", out setting)                       ? setting.SplitValueToHashSet()   : null);
            // Dialog settings form a chain: the view needs the facet, and DialogSelections is read
            // only once the view resolved, so a broken link disables dialog selections entirely.
            if (settings.TryGetValue("DialogSelectionFacet", out setting))_dialogSelectionFacet = context.Facets.TryGetValue(setting.Value, out var facet2) ? facet2 : null;
            if (_dialogSelectionFacet != null && settings.TryGetValue("DialogSelectionFacetView", out setting)) _dialogSelectionFacetView = _dialogSelectionFacet.Type.FacetViews.TryGetValue(setting.Value, out var facetView2) ? facetView2 : null;
            if (_dialogSelectionFacetView != null && settings.TryGetValue("DialogSelections",         out setting))          _dialogSelectionKeys = setting.SplitValueToHashSet();
            _skipCanExecuteCheck = settings.TryGetValue("SkipCanExecuteCheck", out setting) && setting.ValueToBool();
        }
        
        public override bool Run(IEntity entity, ConverterOptions options)
        {
            var action = _action;
            // A name without an assembly part is taken as relative to the framework namespace and
            // resolved in the framework assembly, e.g. "X" becomes
            // "Evvitor.Base.Framework.FrameworkServices.X, Evvitor.Base.Framework".
            if (!action.Contains(','))action = $"Evvitor.Base.Framework.FrameworkServices.{action}, Evvitor.Base.Framework";
            // Splitting into at most two parts keeps the type name and the assembly name, e.g.
            // "A.B, Asm" gives "Asm", which is loaded before Type.GetType so the qualified name
            // can resolve.
            var names = action.Split(new[]{','},2 );
            if (names.Length == 2)AppDomain.CurrentDomain.Load(names[1]);
            
            var type = Type.GetType(action);
            // Activator.CreateInstance needs a public parameterless constructor, and the cast
            // requires the type to implement IViewContentAction.
            var impl = (IViewContentAction) Activator.CreateInstance(type);
            var originKey = entity.OriginKey;
            var facet = _facet ?? _context.Rules.DetermineFacet(entity);
            // With no configured view, the facet type's default atomic view is used, whether the
            // facet came from settings or from the entity.
            var facetView = _facetView ?? facet.Type.DefaultAtomicFacetView;
            GetSelections(originKey, facet, facetView, out var selection, out var dialogSelections);
            // The action's own Data flag from CanExecute gates execution; when the check fails,
            // nothing runs and false is returned.
            if (_skipCanExecuteCheck || impl.CanExecute(selection).Data)
            {
                var result = impl.Execute(selection, dialogSelections);
                return result.Type == OperationResultType.Success;
            }
            return false;
        }

        
        
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            var action = _action;
            if (!action.Contains(','))action = $"Evvitor.Base.Framework.FrameworkServices.{action}, Evvitor.Base.Framework";
            var names = action.Split(new[]{','},2 );
            if (names.Length == 2)AppDomain.CurrentDomain.Load(names[1]);
            
            var type = Type.GetType(action);
            var impl = (IViewContentAction) Activator.CreateInstance(type);
            // No entity exists here, so the origin key is null; string.Replace with a null
            // replacement removes the placeholder instead of substituting it.
            GetSelections(null, _facet, _facetView ?? _facet.Type.DefaultAtomicFacetView, out var selection, out var dialogSelections);
            if (_skipCanExecuteCheck || impl.CanExecute(selection).Data)
            {
                var result = impl.Execute(selection, dialogSelections);
                return result.Type == OperationResultType.Success;
            }
            return false;
        }
        
        private void GetSelections(string originKey, Facet facet, FacetView facetView,
            out FacetViewSelection selection, out IEnumerable<FacetViewSelection> dialogSelections)
        {
            // Substitution example: a SelectionKey of "Sel_[OriginKeyReplacement]" with origin key
            // "A1" becomes "Sel_A1"; optional keys stay null through the null-conditional calls.
            var contextKey        = _contextKey           .Replace(ORIGIN_KEY_REPLACEMENT, originKey);
            var selectionKey      = _selectionKey         ?.Replace(ORIGIN_KEY_REPLACEMENT, originKey);
            var variantKey        = _variantKey           ?.Replace(ORIGIN_KEY_REPLACEMENT, originKey);
            var versionKey        = _versionKey           ?.Replace(ORIGIN_KEY_REPLACEMENT, originKey);
            // Select is deferred, so secondary keys are substituted only when the selection
            // enumerates them.
            var secondaryKeys     = _secondaryKeys        ?.Select(x => x?.Replace(ORIGIN_KEY_REPLACEMENT, originKey));
            // An unset role becomes Role.Unknown, and an unset user becomes the system user; the
            // dialog token below uses the same fallbacks.
            var contextToken      = new ContextToken(_context, _role ?? Role.Unknown, _user ?? _context.Storage.GetSystemUser(), facet, facetView);
            selection             = new FacetViewSelection(contextToken, contextKey, selectionKey, variantKey, versionKey, secondaryKeys);
            var dialogSelectionToken = _dialogSelectionFacetView == null ? null : new ContextToken(_context, _role ?? Role.Unknown, _user ?? _context.Storage.GetSystemUser(), _dialogSelectionFacet, _dialogSelectionFacetView);
            // Each configured dialog key becomes its own selection under the dialog facet token,
            // again lazily; without a dialog view, both outputs are null.
            dialogSelections      = _dialogSelectionFacetView == null ? null : _dialogSelectionKeys.CheckNull().Select(x => new FacetViewSelection(dialogSelectionToken, x     ?.Replace(ORIGIN_KEY_REPLACEMENT, originKey)));
        }
    }
}
