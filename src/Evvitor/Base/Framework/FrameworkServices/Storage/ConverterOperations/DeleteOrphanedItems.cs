/*
 * Deletes items of one configured type that have no shapes and no source or target item links,
 * optionally only when an attribute filter also matches. The constructor reads the item type,
 * attribute type, attribute value and comparison mode from the settings. Run resolves the
 * attribute type through the method configuration, picks the retrieval culture, and passes each
 * candidate item to HandleItem. HandleItem deletes matching items and sets the _itemDeleted field,
 * which Run resets before the loop and returns afterwards.
 */
using System;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.AttributeFilter;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    /// <summary>
    /// Converter custom entity operation to delete orphaned Items.
    /// </summary>
    /// <seealso cref="Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter.CustomStorageOperationBase" />
    public class DeleteOrphanedItems : CustomStorageOperationBase
    {
        // The settings
        private string _attributeTypeSetting;
        /// <summary>
        /// These fields are filled only when settings are given; with null settings _type stays
        /// null and no item matches in Run.
        /// </summary>
        private string _attributeValueSetting;
        private ComparisonMode _comparisonMode;
        private OperationSetting _settings;
        private string _type;
        /// <summary>
        /// Shared by Run and HandleItem; set whenever any item is deleted during the current run.
        /// </summary>
        private bool _itemDeleted;

        public DeleteOrphanedItems(OperationSetting settings)
        {
            _settings = settings;
            if (_settings != null)
            {
                _comparisonMode = ComparisonMode.Equals;
                _type = settings.TryGetValue("Type", out var typeSetting) ? typeSetting.Value : "OT_FUNC";
                _attributeTypeSetting = settings.TryGetValue("AttributeType", out var attributeTypeSetting) ? attributeTypeSetting.Value : string.Empty;
                _attributeValueSetting = settings.TryGetValue("AttributeValue", out var attributeValueSetting) ? attributeValueSetting.Value : string.Empty;
                // An absent or unparseable comparison mode falls back to Equals.
                _comparisonMode = (settings.TryGetValue("AttributeComparisonMode", out var comparisonModeSetting) && Enum.TryParse(comparisonModeSetting.Value, out _comparisonMode)) ? _comparisonMode : ComparisonMode.Equals;
            }
        }

        /// <summary>
        /// Runs the operation on the provided storage.
        /// </summary>
        /// <param name="storage">The storage.</param>
        /// <param name="options">The converter options.</param>
        /// <returns>True if the storage was modified by the operation, false otherwise.</returns>
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            // Variables which will be set by the operation
            var modified = false;

            // Determine attribute type
            var method = storage.GetFromApplicationLayerStorage(als => als.Context.Method);
            var hasAttributeType = false;
            var checkExistanceOnly = false;
            IAttributeType attributeType = null;
            // Attribute values are read in the data culture unless the attribute type is marked
            // invariant.
            var retrievalCulture = ExternalServices.GetDataCulture();
            // Without a method configuration nothing is checked or deleted.
            if (method == null)
            {
                return modified;
            }

            // The attribute filter is active only when the attribute type name resolves in the
            // method; an unknown or empty name leaves the filter off, so every orphaned item of
            // the type is deleted.
            if (!string.IsNullOrWhiteSpace(_attributeTypeSetting)
                && ((attributeType = method.GetAttributeType(_attributeTypeSetting)) != null))
            {
                if (attributeType.IsInvariantCulture)
                {
                    retrievalCulture = CultureInfo.InvariantCulture;
                }

                hasAttributeType = true;
                // With an attribute type but no value, the filter only checks whether the item has
                // that attribute.
                if (string.IsNullOrWhiteSpace(_attributeValueSetting))
                {
                    checkExistanceOnly = true;
                }
            }
            // ToList materialises the candidates before the loop deletes any of them.
            var itemEntities = storage.GetAllObjectItems()
                .Where(e => e?.Type?.Equals(_type) == true).OfType<IItem>().ToList();

            _itemDeleted = false;
            foreach (var item in itemEntities)
            {
                HandleItem(storage, hasAttributeType, checkExistanceOnly, attributeType, retrievalCulture, item);
            }
            modified = _itemDeleted;

            return modified;
        }

        private void HandleItem(IStorage storage, bool checkAttribute, bool checkExistanceOnly, IAttributeType attributeType, CultureInfo retrievalCulture, IItem item)
        {
            // An item counts as orphaned only when it has no shapes and the union of its source
            // and target items is empty; all other items are kept.
            if (item.GetShapes().IsNotEmpty() ||
                item.GetSourceItems().Union(item.GetTargetItems()).IsNotEmpty())
            {
                return;
            }
            if (checkAttribute)
            {
                var isMatch = false;
                if (!checkExistanceOnly)
                {
                    object attributeValue = null;
                    // Only Boolean, SelectionValue and SingleLineText attributes are compared; any
                    // other data type leaves isMatch false, so the item is kept.
                    switch (attributeType.DataType)
                    {
                        case AttributeDataType.Boolean:
                            // The setting text is parsed as a bool, for example "true" gives true,
                            // and compared with the item's bool value.
                            bool.TryParse(_attributeValueSetting, out var boolSettingAttribute);
                            attributeValue = item.GetAttributeValue<bool>(_attributeTypeSetting, retrievalCulture);
                            isMatch = IsMatch(boolSettingAttribute, attributeValue);
                            break;
                        case AttributeDataType.SelectionValue:
                        case AttributeDataType.SingleLineText:
                            attributeValue = item.GetAttributeValue<string>(_attributeTypeSetting, retrievalCulture);
                            isMatch = IsMatch(_attributeValueSetting, attributeValue);
                            break;
                    }
                }
                else if (item.GetAttribute(_attributeTypeSetting, retrievalCulture) != null)
                {
                    isMatch = true;
                }

                if (isMatch)
                {
                    storage.Delete(item.PrimaryKey);
                    _itemDeleted = true;
                }
            }
            else
            {
                // With no attribute filter every orphaned item of the type is deleted.
                storage.Delete(item.PrimaryKey);
                _itemDeleted = true;
            }
        }

        /// <summary>
        /// Uses object.Equals, so boxed values compare by value: true against true matches under
        /// Equals and fails under EqualsNot; any other mode never matches.
        /// </summary>
        private bool IsMatch(object parsedSettingValue, object attributeValue)
        {
            switch (_comparisonMode)
            {
                case ComparisonMode.Equals:
                    return Equals(parsedSettingValue, attributeValue);

                case ComparisonMode.EqualsNot:
                    return !Equals(parsedSettingValue, attributeValue);

                default:
                    return false;
            }
        }
    }
}
