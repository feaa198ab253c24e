/*
 * Describes a diagram type, adding diagram-specific XML settings to the shared entity-type
 * behaviour. AfterSerialization resolves BaseType among the method's diagram types and lets
 * EntityType merge attributes. It then derives the permission flag and the shape types used by
 * item types mapped to this diagram. The inherited permission flag is the value the base computed
 * in its own AfterSerialization, so the base must be processed first.
 */
using Evvitor;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Method
{
	[Serializable]
	public sealed class DiagramType : EntityType, IDiagramType
	{

		private String _associationDiagram;
		private ReadOnlyDictionary<String, IShapeType> _shapeTypes;
		[XmlAttribute]
		[DefaultValue(null)]
		public String AssociationDiagram
		{
			get { return _associationDiagram; }
			set
			{
				// This check also runs when XmlSerializer sets the attribute, so an unrecognized
				// value makes loading fail.
				if (!AssociationDiagramExtensions.IsAssociationDiagramType(value))
					throw new ArgumentException("The given association diagram type was invalid.", nameof(value));
				_associationDiagram = value;
			}
		}

		public String CategoryName { get; }

		public override String DefaultTextKey
		{
			get { return String.Format("DiagramType.{0}", Name); }
		}

		[XmlAttribute]
		[DefaultValue(false)]
		public Boolean HasPersistentLayout { get; set; }

		[XmlIgnore]
		public ReadOnlyDictionary<String, ILaneType> LaneTypes { get; }

		[XmlAttribute("NotRestrictedByPermissions")]
		public Boolean LocalNotRestrictedByPermissions
		{
			get { return LocalNotRestrictedByPermissionsN.Value; }
			set { LocalNotRestrictedByPermissionsN = value; }
		}

		[XmlIgnore]
		public Boolean? LocalNotRestrictedByPermissionsN { get; set; }

		/// <summary>
		/// XmlSerializer reads this Specified property to write NotRestrictedByPermissions only
		/// when a local value was set.
		/// </summary>
		public Boolean LocalNotRestrictedByPermissionsSpecified => LocalNotRestrictedByPermissionsN.HasValue;
		[XmlIgnore]
		public Boolean NotRestrictedByPermissions { get; set; }

		[XmlAttribute("LaneOrientation")]
		[DefaultValue(LaneOrientation.Floating)]
		public LaneOrientation RelationLaneOrientation { get; set; }

		[XmlIgnore]
		public ReadOnlyDictionary<String, IShapeType> ShapeTypes
		{
			get { return _shapeTypes; }
		}

		public override String StorableTypeName => "IDiagram";

		public override void AfterSerialization(Method method)
		{
			DiagramType baseType = !String.IsNullOrWhiteSpace(BaseType) && method.DiagramTypes.ContainsKey(BaseType) ? method.DiagramTypes[BaseType] as DiagramType : null;
			base.AfterSerialization(method, baseType);

			// The local value wins; otherwise the base's resolved value applies, and false applies
			// when there is neither.
			NotRestrictedByPermissions = this.LocalNotRestrictedByPermissionsN ?? baseType?.NotRestrictedByPermissions ?? false;

			// Collects shape keys from each item type's mapping for this diagram's Name and keeps
			// those defined in method.ShapeTypes. It removes duplicates with the method's case
			// rule, so a shape used by several item types appears once.
			_shapeTypes =
				new ReadOnlyDictionary<String, IShapeType>(
					method.OrderedItemTypes
						.Where(i => i.DiagramMappings.ContainsKey(Name))
						.SelectMany(i => i.DiagramMappings[Name].Shapes)
						.Where(s => method.ShapeTypes.ContainsKey(s.Key))
						.Select(s => s.Key).Distinct(method.IsCaseInsensitive ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal)
						.ToDictionary(
							s => s,
							s => method.ShapeTypes[s],
							method.IsCaseInsensitive ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal
						)
				);
		}

	}
}
