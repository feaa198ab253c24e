/*
 * Narrows the inherited version list for read-only comparison diagrams, with editor-mode mapping
 * forced on.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class ComparisonReadOnlyEditorDiagramDataSource : ReadOnlyDiagramShapesDataSource
    {
        public ComparisonReadOnlyEditorDiagramDataSource(SettingsBase settings) : base(settings)
        {
        }

        public override bool MapToEditorMode => true;

        public override IEnumerable<ProxyBase> GetVersions(FacetViewSelection selection)
        {
            var releaseBehaviour = selection.Token.Context.Behaviours.ReleaseBehaviour;
            // Users in the Editor role see every version, and everyone else sees only versions
            // whose minor number is 0. Example: versions 1.0, 1.2 and 2.0 leave 1.0 and 2.0 for a
            // non-editor.
            return base.GetVersions(selection).Where(proxy => selection.Token.Role == Role.Editor || releaseBehaviour.GetVersion(proxy.PrimaryEntity).Minor == 0);
        }
    }
}
