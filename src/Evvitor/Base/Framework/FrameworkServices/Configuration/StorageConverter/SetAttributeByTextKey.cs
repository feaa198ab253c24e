using System;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    /// <summary>
    /// Sets an attribute to the localized text of a text key: in each data culture of the context
    /// the text of that culture, or for an attribute kept in the invariant culture the text of the
    /// default data culture.
    /// </summary>
    public class SetAttributeByTextKey : ConverterEntry
    {
        [XmlAttribute]
        public string TextKey { get; set; }

        [XmlAttribute]
        public string Type { get; set; }

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            // Works on single entities only, like SetAttributeValueInDefaultCulture.
            throw new NotSupportedException("This call is not allowed on root level.");
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            var applicationLayerStorage = entity?.Storage as ApplicationLayerStorage;
            if (applicationLayerStorage == null)
            {
                throw new InvalidOperationException("No ApplicationLayerStorage in SetAttributeByTextKey converter step.");
            }

            if (string.IsNullOrWhiteSpace(Type) || string.IsNullOrWhiteSpace(TextKey))
            {
                return false;
            }

            var context = applicationLayerStorage.Context;
            var text = TextKey.AsLocalizable();

            try
            {
                if (context.Method.TryGetAttributeType(Type, out var attributeType) && attributeType.IsInvariantCulture)
                {
                    StorageUtility.SetAttributeValue(entity, Type, CultureInfo.InvariantCulture, text.GetLocalizedDisplayName(applicationLayerStorage, context.DefaultDataCulture));
                    return true;
                }

                foreach (var culture in context.DataCultures.ToList())
                {
                    StorageUtility.SetAttributeValue(entity, Type, culture, text.GetLocalizedDisplayName(applicationLayerStorage, culture));
                }

                return true;
            }
            catch (Exception ex)
            {
                options?.EventLog?.LogException(ex, 0);
                return false;
            }
        }
    }
}
