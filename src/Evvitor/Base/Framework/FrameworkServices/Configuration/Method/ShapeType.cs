/*
 * A shape type whose visual defaults can be inherited from a base shape type. XML fills the Local*
 * members. AfterSerialization then looks up the base by name in method.ShapeTypes and sets the
 * effective values. Geometry, size, pens and brushes take the local value when one is present and
 * the base's value otherwise, while attribute displays merge the base's list with the local one.
 * The base values are read from the base instance, so the base type must already have been
 * processed for its effective values to be set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;


namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Method
{
	public sealed class ShapeType : EntityType, IShapeType
	{
		/// <summary>
		/// Effective brushes; AfterSerialization sets this list, and it is not read from XML.
		/// </summary>
		[XmlIgnore]
		public List<BrushInfo> Brushes
		{
			get;
			set;
		}

		[XmlIgnore]
		public AttributeDisplay[] DefaultAttributeDisplay { get; private set; }

		/// <summary>
		/// DefaultBrushes wraps Brushes, so it throws until AfterSerialization has set Brushes; the
		/// same holds for DefaultPens.
		/// </summary>
		[XmlIgnore]
		public System.Collections.ObjectModel.ReadOnlyCollection<BrushInfo> DefaultBrushes
		{
			get
			{
				return Brushes.AsReadOnly();
			}
		}

		[XmlIgnore]
		public System.Collections.ObjectModel.ReadOnlyCollection<PenInfo> DefaultPens
		{
			get
			{
				return Pens.AsReadOnly();
			}
		}

		[XmlIgnore]
		public SizeF DefaultSize
		{
			get;
			set;
		}

		[XmlIgnore]
		public ArrowheadInfo DefaultSourceArrow
		{
			get;
			set;
		}

		/// <summary>
		/// Setting the XML attribute replaces DefaultSourceArrow with a new ArrowheadInfo of that
		/// type. The getter reads the type back through DefaultSourceArrow.
		/// </summary>
		[XmlAttribute("SourceArrow")]
		[DefaultValue(ArrowheadType.None)]
		public ArrowheadType DefaultSourceArrowType
		{
			get
			{
				return DefaultSourceArrow.Type;
			}
			set
			{
				DefaultSourceArrow = new ArrowheadInfo(value);
			}
		}

		[XmlIgnore]
		public ArrowheadInfo DefaultTargetArrow
		{
			get;
			set;
		}

		/// <summary>
		/// Works the same way as DefaultSourceArrowType, but for the target arrow.
		/// </summary>
		[XmlAttribute("TargetArrow")]
		[DefaultValue(ArrowheadType.None)]
		public ArrowheadType DefaultTargetArrowType
		{
			get
			{
				return DefaultTargetArrow.Type;
			}
			set
			{
				DefaultTargetArrow = new ArrowheadInfo(value);
			}
		}

		public override string DefaultTextKey
		{
			get
			{
				return string.Format("ShapeType.{0}", Name);
			}
		}

		[XmlIgnore]
		public string Geometry
		{
			get;
			set;
		}

		[XmlArray("Brushes", Order = 3)]
		[XmlArrayItem("Brush")]
		public List<BrushInfo> LocalBrushes
		{
			get;
			set;
		}

		/// <summary>
		/// Serialized through SizeFSerializer. The getter throws when no size was set, so
		/// LocalDefaultSizeSpecified keeps XmlSerializer from writing the element in that case.
		/// </summary>
		[XmlElement("Size", Type = typeof(SizeFSerializer), Order = 1)]
		public SizeF LocalDefaultSize
		{
			get
			{
				return LocalDefaultSizeN.Value;
			}
			set
			{
				LocalDefaultSizeN = value;
			}
		}

		[XmlIgnore]
		public SizeF? LocalDefaultSizeN
		{
			get;
			set;
		}

		/// <summary>
		/// XmlSerializer uses this read-only Specified property as the presence switch for
		/// LocalDefaultSize.
		/// </summary>
		public bool LocalDefaultSizeSpecified
		{
			get
			{
				return LocalDefaultSizeN.HasValue;
			}
		}

		/// <summary>
		/// The Order values fix the element order as Geometry, Size, Pens, Brushes,
		/// AttributeDisplay, Thumbnail.
		/// </summary>
		[XmlElement("Geometry", Order = 0)]
		public string LocalGeometry
		{
			get;
			set;
		}

		[XmlArray("Pens", Order = 2)]
		[XmlArrayItem("Pen")]
		public List<PenInfo> LocalPens
		{
			get;
			set;
		}

		/// <summary>
		/// Effective displays after the merge. SetupAttributeDisplays fills this list; it is not
		/// read from XML.
		/// </summary>
		[XmlIgnore]
		public SyncableLinkedList<AttributeDisplay> OrderedAttributeDisplays
		{
			get
			{
				return _orderedAttributeDisplays;
			}
		}

		/// <summary>
		/// Holds only the displays written under this shape type; SetupAttributeDisplays adds the
		/// inherited ones.
		/// </summary>
		[XmlElement("AttributeDisplay", Order = 4)]
		public SyncableLinkedList<AttributeDisplay> LocalOrderedAttributeDisplays { get; } = new SyncableLinkedList<AttributeDisplay>();

		[XmlIgnore]
		public List<PenInfo> Pens
		{
			get;
			set;
		}

		public override string StorableTypeName
		{
			get
			{
				return "IShape";
			}
		}

		[XmlElement("Thumbnail", Order = 5)]
		public string Thumbnail
		{
			get;
			set;
		}

		/// <summary>
		/// A blank BaseType, or a name missing from ShapeTypes, means there is no base, so each
		/// value falls back to its local value or to empty. For example, a type with no Size whose
		/// base has size 100 by 50 gets 100 by 50; with no base it gets SizeF (0, 0).
		/// </summary>
		public override void AfterSerialization(Method method)
		{
			var baseGeometry = string.IsNullOrWhiteSpace(BaseType) || !method.ShapeTypes.ContainsKey(BaseType) ? null : method.ShapeTypes[BaseType] as ShapeType;
			AfterSerialization(method, baseGeometry);
			SetupAttributeDisplays(method, baseGeometry);
			DefaultSize = LocalDefaultSizeN ?? (baseGeometry == null ? new SizeF() : baseGeometry.DefaultSize);
			Geometry = LocalGeometry ?? baseGeometry?.Geometry;
			// A non-empty local list is used as it is. Otherwise the list is a copy of the base's
			// list, so changing this list does not change the base's list, and with no base it is
			// a new empty list.
			Pens = LocalPens.IsNotEmpty() ? LocalPens : baseGeometry?.Pens.ToList() ?? new List<PenInfo>();
			Brushes = LocalBrushes.IsNotEmpty() ? LocalBrushes : baseGeometry?.Brushes.ToList() ?? new List<BrushInfo>();
			// Inherited pens and brushes are the base's own objects, because ToList copies only
			// references, so Init runs on them again here.
			foreach (var brushInfo in Brushes)
			{
				brushInfo.Init(method);
			}
			foreach (var penInfo in Pens)
			{
				penInfo.Init(method);
			}
		}

		/// <summary>
		/// Runs only once: if DefaultAttributeDisplay is already set, it returns early. Base
		/// displays come first, then local ones, and Contains skips any that are already present.
		/// For example, base [A, B] and local [B, C] give [A, B, C].
		/// </summary>
		private void SetupAttributeDisplays(Method method, ShapeType baseType)
		{
			if (DefaultAttributeDisplay != null)
			{
				return;
			}
			if (baseType != null)
			{
				foreach (var localAttributeDisplayLink in baseType.OrderedAttributeDisplays)
				{
					if (!OrderedAttributeDisplays.Contains(localAttributeDisplayLink))
					{
						OrderedAttributeDisplays.Add(localAttributeDisplayLink);
					}
				}
			}
			foreach (var localAttributeDisplayLink in LocalOrderedAttributeDisplays)
			{
				if (!OrderedAttributeDisplays.Contains(localAttributeDisplayLink))
				{
					OrderedAttributeDisplays.Add(localAttributeDisplayLink);
				}
			}
			DefaultAttributeDisplay = OrderedAttributeDisplays.ToArray();
		}

		/// <summary>
		/// Backing list for OrderedAttributeDisplays. It is readonly, so the merged contents grow
		/// in place instead of being replaced.
		/// </summary>
		private readonly SyncableLinkedList<AttributeDisplay> _orderedAttributeDisplays = new SyncableLinkedList<AttributeDisplay>();
	}
}
