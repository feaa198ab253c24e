using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq.Expressions;
using System.Drawing.Drawing2D;
using System.Xml;
using System.Xml.Serialization;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Configuration;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Method
{
    /// <summary>
    /// Options to define the type of the file
    /// </summary>
    public sealed class FileType : EntityType, IFileType
    {
        /// <summary>
        /// The array is never null: the setter below turns null into an empty array, so serialised
        /// files without MimeTypes still give an empty list.
        /// </summary>
        MimeTypeMapping[] _mimeTypes = new MimeTypeMapping[0];

        /// <summary>
        /// Gets or sets the localization default string
        /// </summary>
        /// <value>
        /// The string
        /// </value>
        public override string DefaultTextKey
        {
            // Localization key of the form "FileType.<Name>", for example "FileType.Report" for a
            // file type named Report.
            get { return string.Format("FileType.{0}", this.Name); }
        }

        /// <summary>
        /// Gets or sets the mime types to be recognized for the file type.
        /// </summary>
        /// <value>
        /// The mime types.
        /// </value>
        [XmlArray("MimeTypes", Order = 1)]
        [XmlArrayItem("MimeType")]
        public MimeTypeMapping[] MimeTypes
        {
            get { return _mimeTypes; }
            set { _mimeTypes = value ?? new MimeTypeMapping[0]; }
        }

        /// <summary>
        /// Gets or sets the name of the referenced storable type.
        /// </summary>
        /// <value>
        /// The name of the storable type.
        /// </value>
        public override string StorableTypeName { get { return "IFile"; } }

        /// <summary>
        /// Gets or sets the thumbnail for this file type.
        /// </summary>
        [XmlElement("Thumbnail", Order = 2)]
        public string Thumbnail { get; set; }

        /// <summary>
        /// Applies the inheritance to every element
        /// </summary>
        /// <param name="method">The method.</param>
        public override void AfterSerialization(Method method)
        {
            // Inheritance applies only when BaseType names a file type registered in the method;
            // otherwise null is passed and no base values are merged.
            var baseType = string.IsNullOrWhiteSpace(this.BaseType) || !method.FileTypes.ContainsKey(this.BaseType) ? null : method.FileTypes[this.BaseType] as FileType;
            base.AfterSerialization(method, baseType);
        }
    }

    /// <summary>
    /// Defines an attribute base on a special character and its graphical representation
    /// </summary>
    public sealed class AttributeSymbol : MethodEntry, IAttributeSymbol, ILocalizedDisplayName, IThumbnail

    {
        /// <summary>
        /// Pens and DefaultPens share this one list, so deserialised pens show up in the read-only
        /// view.
        /// </summary>
        private List<PenInfo> _defaultPens;
        private SizeF _defaultSize;

        /// <summary>
        /// Initializes a new instance of the <see cref="AttributeSymbol" /> class.
        /// </summary>
        public AttributeSymbol()
        {
            // Brushes has no setter, so XmlSerializer fills this list in place; it must be created
            // here, before deserialisation.
            this.Brushes = new List<BrushInfo>();
            _defaultPens = new List<PenInfo>();
        }
        /// <summary>
        /// Gets or sets the default brushes defining the graphical representation
        /// </summary>
        /// <value>
        /// The brushes.
        /// </value>
        [XmlArray("Brushes", Order = 3)]
        [XmlArrayItem("Brush")]
        public System.Collections.Generic.List<BrushInfo> Brushes { get; }

        /// <summary>
        /// Gets or sets the BaseElements of the attribute display
        /// </summary>
        /// <value>
        /// The attribute display.
        /// </value>
        [XmlElement("AttributeDisplay", Order = 4)]
        public AttributeDisplay[] DefaultAttributeDisplay { get; set; }

        /// <summary>
        /// Gets or sets the default brushes
        /// </summary>
        /// <value>
        /// The default brushes.
        /// </value>
        [XmlIgnore]
        public System.Collections.ObjectModel.ReadOnlyCollection<BrushInfo> DefaultBrushes { get { return Brushes.AsReadOnly(); } }

        /// <summary>
        /// Gets or sets the default pens
        /// </summary>
        /// <value>
        /// The default pens.
        /// </value>
        [XmlIgnore]
        public System.Collections.ObjectModel.ReadOnlyCollection<PenInfo> DefaultPens { get { return _defaultPens.AsReadOnly(); } }

        /// <summary>
        /// Gets or sets the default size
        /// </summary>
        /// <value>
        /// The default size.
        /// </value>
        [XmlElement("Size", Type = typeof(SizeFSerializer), Order = 1)]
        public SizeF DefaultSize { get { return _defaultSize; } set { _defaultSize = value; } }

        /// <summary>
        /// Gets or sets the localization default string
        /// </summary>
        /// <value>
        /// The string
        /// </value>
        public override string DefaultTextKey
        {
            // Localization key of the form "AttributeSymbol.<Name>".
            get { return string.Format("AttributeSymbol.{0}", this.Name); }
        }

        /// <summary>
        /// Gets or sets the graphical path that defines the figure of the symbol.
        /// </summary>
        /// <value>
        /// The geometry.
        /// </value>
        [XmlElement(Order = 0)]
        public string Geometry { get; set; }

        /// <summary>
        /// Gets or sets the default pens defining the graphical representation
        /// </summary>
        /// <value>
        /// The pens.
        /// </value>
        [XmlArray("Pens", Order = 2)]
        [XmlArrayItem("Pen")]
        public System.Collections.Generic.List<PenInfo> Pens { get { return _defaultPens; } }

        /// <summary>
        /// Gets or sets the thumbnail for this attribute symbol.
        /// </summary>
        [XmlElement("Thumbnail", Order = 5)]
        public string Thumbnail { get; set; }
    }

#pragma warning restore 1591
}
