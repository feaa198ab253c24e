/*
 * Describes a configuration rule's root element whose settings are read from and written to XML
 * attributes, building on StructureNode and deriving its text key from the primary type. The ==
 * operator and the typed Equals both pass CommonUtility.Equals the RootAttributeTypeName selector,
 * while the object overload and the hash code defer to the base class.
 */
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
    public class RootElementNode : StructureNode, IEquatable<RootElementNode>
    {
        public RootElementNode()
        {
        }

        #region Properties

        [System.Xml.Serialization.XmlAttribute("EntityKey")]
        public string EntityKey { get; set; }

        /// <summary>
        /// Serialized under the attribute name "Layout" rather than the property name.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("Layout")]
        public string LayoutName { get; set; }

        [System.Xml.Serialization.XmlAttribute("PrimaryType")]
        public string PrimaryType { get; set; }

        [System.Xml.Serialization.XmlAttribute("RootAttributeType")]
        public string RootAttributeTypeName { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public override string TextKey
        {
            get
            {
                // For a PrimaryType of "Order" this yields "RootElement.Order".
                return $"RootElement.{PrimaryType}";
            }
        }

        public static bool operator !=(RootElementNode self, RootElementNode other)
        {
            return !(self == other);
        }

        public static bool operator ==(RootElementNode self, RootElementNode other)
        {
            return CommonUtility.Equals<RootElementNode>(self, other,
                x => x.RootAttributeTypeName
            );
        }

        #endregion Properties

        public bool Equals(RootElementNode other)
        {
            return CommonUtility.Equals<RootElementNode>(this, other,
                x => x.RootAttributeTypeName
            );
        }

        /// <summary>
        /// Uses StructureNode's comparison rather than the typed Equals above.
        /// </summary>
        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
