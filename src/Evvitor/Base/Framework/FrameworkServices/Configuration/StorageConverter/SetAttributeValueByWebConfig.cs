/*
 * Sets an attribute of type Type on an entity to the app setting named Key from the web
 * configuration. It works at entity level only. The attribute type must be defined by the
 * storage's method, and the value is written once for an invariant-culture type and once per data
 * culture otherwise.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Web.Configuration;
    using System.Xml.Serialization;

    using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Method;

    public class SetAttributeValueByWebConfig : ConverterEntry
    {
        [XmlAttribute]
        public string Key { get; set; }

        [XmlAttribute]
        public string Type { get; set; }

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            throw new NotSupportedException("This call is not allowed on root level.");
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            return this.RunOnEntity(entity, options);
        }

        private bool RunOnEntity(IEntity entity, ConverterOptions options)
        {
            if (entity is null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            IStorage storage = entity.Storage;
            IMethod method = StorageUtility.GetFromApplicationLayerStorage<IMethod>(storage, (ApplicationLayerStorage als) => als.Context.Method);
            // An attribute type the method does not define gives false and changes nothing.
            if (!method.AttributeTypes.TryGetValue(this.Type, out IAttributeType attributeType))
            {
                return false;
            }

            // A key missing from appSettings yields null, and that null is passed on to
            // SetAttributeValue.
            string value = WebConfigurationManager.AppSettings[this.Key];
            if (attributeType.IsInvariantCulture)
            {
                StorageUtility.SetAttributeValue(entity, this.Type, CultureInfo.InvariantCulture, value);
            }
            else
            {
                // Every data culture gets the same value; with no data cultures nothing is
                // written, yet true is still returned.
                IEnumerable<CultureInfo> cultures = StorageUtility.GetDataCultures(storage);
                foreach (CultureInfo culture in cultures)
                {
                    StorageUtility.SetAttributeValue(entity, this.Type, culture, value);
                }
            }

            return true;
        }
    }
}
