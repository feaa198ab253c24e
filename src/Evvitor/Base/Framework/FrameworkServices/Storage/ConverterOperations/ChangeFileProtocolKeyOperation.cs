/*
 * Rewrites the file protocol key of stored links, so that every link whose key equals the
 * configured old key gets the configured new key. The constructor reads both keys from the
 * operation settings. Run then scans the links-valued attributes of every entity, as listed by the
 * method held in the application layer storage, and reports whether any link changed.
 */
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class ChangeFileProtocolKeyOperation : CustomStorageOperationBase
    {
        private string _newFileProtocolKey;
        private string _oldFileProtocolKey;
        private OperationSetting _settings;

        public ChangeFileProtocolKeyOperation(OperationSetting settings)
        {
            _settings = settings;
            if (_settings != null)
            {   
                // A missing NewKey or OldKey setting leaves an empty string, and with null
                // settings both keys stay null; in either case Run returns false without touching
                // storage.
                _newFileProtocolKey = _settings.TryGetValue("NewKey", out var ast) ? ast.Value : string.Empty;
                _oldFileProtocolKey = _settings.TryGetValue("OldKey", out ast) ? ast.Value : string.Empty;
            }        
        }

        /// <inheritDoc/>
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            if (string.IsNullOrEmpty(_newFileProtocolKey) || string.IsNullOrEmpty(_oldFileProtocolKey))
            {
                return false;
            }

            var entities = storage.GetAllEntities();
            var method = storage.GetFromApplicationLayerStorage(als => als.Context.Method);

            // Only attribute types with the LinksValue data type are kept, and their keys choose
            // which attributes each entity returns.
            var attributeTypes = method?.AttributeTypes
                .Where(x => x.Value.DataType == AttributeDataType.LinksValue)
                .Select(x => x.Key);
            var storageChanged = false;
            foreach (var entity in entities)
            {
                foreach (var attribute in entity.GetAttributes(attributeTypes))
                {
                    if (attribute.Value is LinksValue links)
                    {
                        // Each link whose key matches the old key is passed to UpdateLink, which
                        // sets the new key on it.
                        foreach (var link in links.Links.Where(x => _oldFileProtocolKey.Equals(x.FileProtocolKey)))
                        {
                            links.UpdateLink(link, x =>
                            {
                                x.FileProtocolKey = _newFileProtocolKey;
                                return x;
                            });
                            storageChanged = true;
                        }
                        // The same LinksValue object is assigned back to the attribute after its
                        // links have been updated.
                        attribute.Value = links;
                    }
                }
            }

            // True only if at least one link was rewritten somewhere in the storage.
            return storageChanged;
        }
    }
}
