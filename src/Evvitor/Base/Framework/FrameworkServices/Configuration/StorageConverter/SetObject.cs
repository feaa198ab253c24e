/*
 * Stores the XML text Value as a string object under Key in the storage; this works at root level
 * only, and running it on an entity throws NotSupportedException.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    using System.Xml.Serialization;

    public class SetObject : ConverterEntry
    {
        [XmlAttribute]
        public string Key { get; set; }

        /// <summary>
        /// Element text, passed to the storage as given.
        /// </summary>
        [XmlText]
        public string Value { get; set; }

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            storage.SetObject(typeof(string), this.Key, this.Value);

            return true;
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            throw new System.NotSupportedException("This operation is only supported on storage (root) level.");
        }
    }
}
