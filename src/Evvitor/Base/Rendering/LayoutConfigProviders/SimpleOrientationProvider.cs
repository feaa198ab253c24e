/*
 * Gives one fixed layout orientation for every diagram, taken from settings. The value is read
 * once in the constructor, and is Vertical when the setting is absent. GetOrientation and GetHash
 * both ignore the diagram, so the hash changes only when the configured orientation changes.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Rendering.LayoutConfigProviders
{
    public class SimpleOrientationProvider : IOrientationProvider, IDiagramHash
    {
        #region Constructors

        public SimpleOrientationProvider(LayoutConfigProviderSetting<IOrientationProvider> settings)
        {
            // Field initializers run before this body, so a configured "Orientation" value
            // overrides the Vertical default.
            if (settings is object &&
                settings.TryGetValue(nameof(Orientation), out Framework.Configuration.KeyValueSetting value))
            {
                _orientation = value.GetValue<Orientation>();
            }
        }
        #endregion

        #region Fields

        /// <summary>
        /// Default used when settings are null or have no orientation entry.
        /// </summary>
        private Orientation _orientation = Orientation.Vertical;
        #endregion

        #region IDiagramHash Members
        /// <summary>
        /// Diagram and token are not used; only the orientation affects the hash.
        /// </summary>
        public string GetHash(IDiagram diagram, ContextToken token)
        {
            return _orientation.GetSHA512Hash();
        }
        #endregion

        #region IOrientationProvider Members

        public Orientation GetOrientation(IDiagram diagram)
        {
            return _orientation;
        }
        #endregion
    }
}
