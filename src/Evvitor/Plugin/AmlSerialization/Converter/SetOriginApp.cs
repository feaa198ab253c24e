/*
 * Overwrites an entity's origin application with the Value setting and reports success every time.
 */
using System;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    internal class SetOriginApp : CustomEntityOperationBase
    {
        private const string GROUP__SET_ORIGIN_APP = "Set origin app";
        private readonly string _value;

        public SetOriginApp(AmlOperationSetting settings)
        {
            if (settings != null)
            {
                // A missing Value key gives an empty string, while absent settings leave the field
                // null; Run writes either as it is.
                _value = settings.TryGetValue("Value", out var setting) ? setting.GetValue<string>() : string.Empty;
            }
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            entity.OriginApp = _value;
            return true;
        }
    }
}
