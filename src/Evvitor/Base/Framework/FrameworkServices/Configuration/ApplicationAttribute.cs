using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Method;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    /// <summary>
    /// A setting to an <see cref="IAttributeType"/> which is defined in this <see cref="Method.IMethod"/>.
    /// Depending of the property set to true, it can be an <see cref="IApplication"/> attribute or an <see cref="IExternalRole"/> attribute.
    /// </summary>
    public class ApplicationAttribute : SimpleGroupItem, IEditorCanBeDisabled
    {
        ///<inheritdoc/>
        public override string DefaultTextKey => $"Views.ApplicationAttribute.{Key}";

        /// <summary>
        /// <c>True</c> if this is an <see cref="IExternalRole"/> attribute, <c>false</c> otherwise.
        /// </summary>
        [XmlAttribute, DefaultValue(false)]
        public bool IsExternal { get; set; }

        ///<inheritdoc/>
        public override string GetTitle(ProxyBase proxy) => proxy.GetAttributeValue(Key)?.ToString();

        ///<inheritdoc/>
        [XmlAttribute, DefaultValue(true)]
        public bool IsEditorDisabled { get; set; } = true;

        /// <summary>
        /// Returns the editor data type for a known application attribute key; unknown keys give
        /// Unknown.
        /// </summary>
        public AttributeDataType GetApplicationAttributeDataType()
        {
            // External role attributes are always treated as single-line text, whatever their key.
            if (IsExternal) 
                return AttributeDataType.SingleLineText;

            // Keys must match exactly, including case and the full suffix of the shapes count key.
            return Key switch
            {
                "UserName" or "Name" or "TypeName" or "TypeGroupName" or "Version" => AttributeDataType.SingleLineText,
                "Password" => AttributeDataType.Password,
                "FacetViewLinks" or "FavoriteLinks" => AttributeDataType.LinksValue,
                "ShapesCount-A06713BB-3E70-4C3B-ABD9-1E871308B218" => AttributeDataType.Integer,
                "FoundInAssociatedData" => AttributeDataType.Html,
                _ => AttributeDataType.Unknown,
            };
        }
    }
}
