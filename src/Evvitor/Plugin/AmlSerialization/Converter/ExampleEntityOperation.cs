using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;

namespace Evvitor.Plugin.AmlSerialization.Converter {
    /// <summary>An example of an entity operation.</summary>
    public class ExampleEntityOperation : CustomEntityOperationBase {
        
        #region -- Constructors ----------------------------------------------

        /// <summary>Initializes a new instance of this operation with the settings provided.</summary>
        public ExampleEntityOperation(AmlOperationSetting settings) {
            if (settings != null) {
                // A missing port, or a value of 0, falls back to 587. If settings is null, the
                // constructor leaves Port at 0.
                Port = settings.TryGetValue("Port", out KeyValueSetting portSetting) && portSetting.ValueToInt() is int port && port != 0 ? port : 587;
            }
        }

        #endregion

        #region -- Interface: ICustomOperation -------------------------------

        /// <summary>Leaves the entity unchanged.</summary>
        /// <param name="entity">The entity to be modified by this operation.</param>
        /// <param name="options">Additional options for the operation.</param>
        /// <returns>Always true.</returns>
        public override bool Run(IEntity entity, ConverterOptions options) {
            // This operation performs no change but still reports success.
            return true;
        }

        #endregion

        /// <summary>The port the SMTP server.</summary>
        public int Port { get; private set; }

    }
}
