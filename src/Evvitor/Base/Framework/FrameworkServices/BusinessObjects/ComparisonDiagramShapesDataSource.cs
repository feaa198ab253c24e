/*
 * Supplies the single version that a diagram in comparison mode is compared against. The release
 * behaviour picks a base entity for the current proxy's primary entity, and that entity's origin
 * key is resolved back to a proxy. Editor-mode mapping is forced on.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class ComparisonDiagramShapesDataSource : ReadOnlyDiagramShapesDataSource
    {
        public ComparisonDiagramShapesDataSource(SettingsBase settings) : base(settings)
        {
        }

        public override bool MapToEditorMode => true;

        public override IEnumerable<ProxyBase> GetVersions(FacetViewSelection selection)
        {
            // Every guard below returns an empty sequence rather than null: no selection, no
            // release behaviour, no current proxy, or no comparison base.
            if (selection == null)
                return Enumerable.Empty<ProxyBase>();

            var behaviour = selection.Token.Context.Behaviours.ReleaseBehaviour;

            if (behaviour == null)
                return Enumerable.Empty<ProxyBase>();

            var currentProxy = GetProxy(selection);

            if (currentProxy == null)
                return Enumerable.Empty<ProxyBase>();

            var baseEntity = behaviour.GetComparisonBaseEntity(currentProxy.PrimaryEntity, selection.Token);

            // If the base entity's origin key no longer resolves to a proxy, the result is an
            // empty sequence, not a sequence holding null.
            if (baseEntity != null)
                return GetProxy(selection.Token, baseEntity.OriginKey)?.YieldThis() ?? Enumerable.Empty<ProxyBase>();

            return Enumerable.Empty<ProxyBase>();
        }
    }
}
