using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Method
{
    // A LaneType defines a personalized "Lane" for the method.

    public sealed class LaneType : EntityType, ILaneType
    {
        private ReadOnlyDictionary<string, IShapeType> _shapeTypes;
        private TypeRef[] _shapeRefs;

        [XmlAttribute("Kind")]
        public LaneKind DefaultKind { get; set; }

        public override string DefaultTextKey => string.Format("LaneType.{0}", this.Name);

        // An array of shape references for the ShapeTypes property.
        [XmlArray("Shapes", Order = 2)]
        [XmlArrayItem("Shape")]
        public TypeRef[] Shapes
        {
            get => _shapeTypes != null ? _shapeTypes.Keys.Select(k => new TypeRef { Key = k }).ToArray() : _shapeRefs;
            set => _shapeRefs = value;
        }

        [XmlIgnore] public ReadOnlyDictionary<string, IShapeType> ShapeTypes => _shapeTypes;

        public override string StorableTypeName => "ILane";

        /// <summary>
        /// The base lane type is resolved before the shapes, following the same order as ItemType.
        /// </summary>
        public override void AfterSerialization(Method method)
        {
            var baseLaneType = String.IsNullOrWhiteSpace(this.BaseType) || !method.LaneTypes.ContainsKey(this.BaseType) ? null : method.LaneTypes[this.BaseType] as LaneType;
            this.AfterSerialization(method, baseLaneType);

            // Unknown shape keys are dropped; with case-insensitive methods, two names that differ
            // only in case name one shape type, which is taken once.
            this._shapeTypes =
                    new ReadOnlyDictionary<string, IShapeType>((Shapes ?? new TypeRef[0]).Where(r => method.ShapeTypes.ContainsKey(r.Key))
                            .Select(r => method.ShapeTypes[r.Key]).Distinct()
                            .ToDictionary(s => s.Name,
                                    method.IsCaseInsensitive ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal));
        }
    }
}
