/*
 * Extends the structure-building shape filter with a diagram hash that also reflects chosen
 * attribute values. The constructor reads a list of attribute type names from the "AttributeTypes"
 * setting. GetHash takes the base hash and adds a hash of those attributes' values, read from
 * every shape that has an item. Changing one of those values therefore changes the hash even when
 * nothing else does.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Evvitor.Base.Rendering.LayoutConfigProviders
{
#pragma warning disable

    public class OverviewPageShapesProvider : StructureBuildingShapesProvider
    {
        /// <summary>
        /// Stays null when no settings or no "AttributeTypes" entry is given; GetHash treats that
        /// as an empty list.
        /// </summary>
        private readonly HashSet<string> _attributeTypes;

        #region Constructor

        public OverviewPageShapesProvider(SettingsBase settings)
        {
            if (settings != null && settings.TryGetValue("AttributeTypes", out KeyValueSetting attributeTypes))
                _attributeTypes = attributeTypes.SplitValueToHashSet();
        }
        #endregion

        #region IDiagramHash Members
        public override string GetHash(IDiagram diagram, ContextToken token)
        {
            string baseDiagramHash = base.GetHash(diagram, token);
            var attributeBuilder = new StringBuilder();
            var attributeValues = new List<string>();
            // Reads every shape of the diagram that has an item, not only the ones the
            // structure-building filter keeps for the base hash.
            foreach (IShape shape in diagram.GetShapes().Where(s => s.Item is object))
            {
                // Values are collected in shape order, then attribute order; blank values are
                // skipped, so an empty value and a missing one hash the same.
                foreach (string attributeType in _attributeTypes ?? Enumerable.Empty<string>())
                {
                    var attributeValue = StorageUtility.GetAttributeValue<string>((IEntity)shape.Item, attributeType, CultureInfo.InvariantCulture);
                    if (!string.IsNullOrWhiteSpace(attributeValue))
                        attributeValues.Add(attributeValue);
                }
            }
            // The attribute hash is appended after the base hash and the result is hashed again,
            // so the output has the same form as the base hash.
            attributeBuilder.Append(baseDiagramHash);
            attributeBuilder.Append(CommonUtility.GetSHA512Hash(attributeValues));
            return CommonUtility.GetSHA512Hash(attributeBuilder);
        }
        #endregion
    }
}
