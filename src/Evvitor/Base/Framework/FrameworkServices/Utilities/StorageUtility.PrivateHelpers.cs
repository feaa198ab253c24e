/*
 * Helpers for entities held in an IStorage. UpdateStorageImageUrls rewrites absolute image URLs in
 * text to relative ones and grants the file permission redirects. ValueEquals compares attribute
 * values by their data type. AdjustStringForLocalizeXmlOutput prepares text for XML, HTML or SVG
 * output. CreateHealedSwimLane calls BuildConnection to link a structure-building shape to a
 * neighbouring item through a new or reused connection item and new transient shapes. The
 * remaining private helpers walk folder parents, shape links, dependency graphs and deletability
 * rules, and the recursive ones carry their own visited or collected sets through each call.
 */
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    public static partial class StorageUtility
    {
		/// <summary>
		/// Returns textValue with each matching image src rewritten, and adds permission redirects
		/// from each rewritten image file to the entity's redirect masters, or to the entity itself
		/// when it has none.
		/// </summary>
		public static string UpdateStorageImageUrls(Evvitor.Base.Framework.Services.ContextService.IContext context, IEntity entity, string textValue)
		{
			string webAppUrl = string.Empty;
			// If reading the web app URL throws HttpException, the text comes back untouched and
			// no redirects are added.
			try
			{
				webAppUrl = context.EvvitorWebAppUrl ?? webAppUrl;
			}
			catch (System.Web.HttpException)
			{
				return textValue;
			}

			// Matches ' src="' followed by the escaped web app URL, then editor or viewer, one of
			// the data-culture LCIDs, "/BasePlugin/File/GetFile/", a GUID-shaped origin key and
			// "Storage.html". The "replacement" group ends after BasePlugin. With no data cultures
			// the LCID group is empty, so only a path with an empty culture segment
			// ("editor//BasePlugin") matches.
			System.Text.RegularExpressions.Regex imageUrlRegex = new System.Text.RegularExpressions.Regex(
				"\\ssrc=\"(?<replacement>" + System.Text.RegularExpressions.Regex.Escape(webAppUrl) +
				"(?:editor|viewer)/(?:" + string.Join("|", context.DataCultures.Select(x => x.LCID)) +
				")/BasePlugin)/File/GetFile/(?<fileoriginkey>[a-fA-F0-9]{8}-(?:[a-fA-F0-9]{4}-){3}[a-fA-F0-9]{12}).Storage.html");

			return imageUrlRegex.Replace(textValue, m =>
			{
				string fileOriginKey = m.Groups["fileoriginkey"].Value;
				IFile file = LoadByOriginKey<IFile>(context.Storage, fileOriginKey);
				// Files whose MIME type is not an image keep their absolute URL and get no
				// permission redirect.
				if (!MimeTypeUtility.IsImageMimeType(file.MimeType))
				{
					return m.Value;
				}

				System.Collections.Generic.IEnumerable<IPrimaryKey> masters = context.Storage.GetPermissionRedirectMasters(entity.PrimaryKey);
				// Without redirect masters the entity's own key is the only master, so at least
				// one redirect is added per image.
				if (LinqUtility.IsEmpty(masters))
				{
					masters = YieldThis(entity.PrimaryKey);
				}

				foreach (IPrimaryKey master in masters)
				{
					context.Storage.AddPermissionRedirect(file.PrimaryKey, master);
				}

				// Only the prefix up to BasePlugin is replaced, so URL +
				// "viewer/1033/BasePlugin/File/GetFile/<key>.Storage.html" becomes
				// "../../File/GetFile/<key>.Storage.html".
				return m.Value.Replace(m.Groups["replacement"].Value, "../..");
			});
		}

		public static void UpdateStructureZIndices(this IDiagram diagram)
		{
			// A null diagram is ignored; otherwise ZIndexUpdater does all the work.
			if (diagram == null)
			{
				return;
			}

			ZIndexUpdater updater = new ZIndexUpdater(diagram);
			updater.Update();
		}

		/// <summary>
		/// Compares two attribute values as the data type defines equality: both empty counts as
		/// equal, a single null counts as unequal, and date and time types compare only the parts
		/// they stand for.
		/// </summary>
		public static bool ValueEquals(this Evvitor.Base.Framework.Method.AttributeDataType attributeDataType, object attributeValue1, object attributeValue2)
		{
			// Emptiness is checked first, so two values that AttributeUtility treats as empty are
			// equal even if one is null and the other is not.
			if (AttributeUtility.IsEmpty(attributeDataType, attributeValue1) && AttributeUtility.IsEmpty(attributeDataType, attributeValue2))
			{
				return true;
			}

			if ((attributeValue1 == null) || (attributeValue2 == null))
			{
				return false;
			}

			switch (attributeDataType)
			{
				case Evvitor.Base.Framework.Method.AttributeDataType.Date:
					// Date, Time and Timestamp all go through DateTimeValueEquals, which converts
					// both values to UTC first, so Date compares the UTC calendar day and not the
					// local one.
					return DateTimeValueEquals(attributeValue1, attributeValue2, (date1, date2) => date1.Date.Equals(date2.Date));

				case Evvitor.Base.Framework.Method.AttributeDataType.Time:
					return DateTimeValueEquals(attributeValue1, attributeValue2, (date1, date2) => date1.TimeOfDay.Equals(date2.TimeOfDay));

				case Evvitor.Base.Framework.Method.AttributeDataType.Timestamp:
					return DateTimeValueEquals(attributeValue1, attributeValue2, (date1, date2) => date1.Equals(date2));

				case Evvitor.Base.Framework.Method.AttributeDataType.MultiSelectionValue:
					return MultiSelectionValueEquals(attributeValue1, attributeValue2);

				default:
					// Other types use object.Equals, which also compares runtime types, so a boxed
					// int and a boxed long holding the same number are unequal.
					return attributeValue1.Equals(attributeValue2);
			}
		}

		/// <summary>
		/// Returns AT_MAJOR_VERSION read in the invariant culture as an int. A missing or
		/// non-integer value gives 0: "3" gives 3, while "3.1" fails TryParse and gives 0.
		/// </summary>
		public static int VersionNumber(this IDiagram diagram)
		{
			if (diagram == null)
			{
				throw new Evvitor.Base.Framework.Exceptions.ParameterException("diagram", nameof(VersionNumber));
			}

			object majorVersion = GetAttributeValue(diagram, "AT_MAJOR_VERSION", System.Globalization.CultureInfo.InvariantCulture);
			int versionNumber = 0;
			if (majorVersion != null)
			{
				int.TryParse(majorVersion.ToString(), out versionNumber);
			}

			return versionNumber;
		}

		/// <summary>
		/// Chains obj, obj1 and objs through the overload below, so the same default-skipping rule
		/// applies to every element.
		/// </summary>
		public static System.Collections.Generic.IEnumerable<T> Yield<T>(this T obj, T obj1, params T[] objs)
		{
			return Yield<T>(obj, Yield<T>(obj1, objs));
		}

		public static System.Collections.Generic.IEnumerable<T> Yield<T>(this T obj, System.Collections.Generic.IEnumerable<T> objs)
		{
			// Default values are skipped for value types too: Yield(0, 1, 2) yields only 1 and 2.
			// The iterator is lazy, so nothing runs until the sequence is enumerated.
			if (!System.Collections.Generic.EqualityComparer<T>.Default.Equals(default(T), obj))
			{
				yield return obj;
			}

			foreach (T item in LinqUtility.CheckNull(objs))
			{
				if (!System.Collections.Generic.EqualityComparer<T>.Default.Equals(default(T), item))
				{
					yield return item;
				}
			}
		}

		public static System.Collections.Generic.IEnumerable<T> YieldThis<T>(this T obj)
		{
			// Unlike Yield, value types are always yielded, including 0 and a null Nullable<T>,
			// because Nullable<T> is a value type; only a null reference gives an empty sequence.
			if (typeof(T).IsValueType || !System.Collections.Generic.EqualityComparer<T>.Default.Equals(default(T), obj))
			{
				yield return obj;
			}
		}

		/// <summary>
		/// Runs the setter on the object and returns the object, so new transient storables can be
		/// filled in one chain (storage.CreateTransientItem(kind).Set(i => i.Type = name)).
		/// </summary>
		public static T Set<T>(this T obj, System.Action<T> setter)
		{
			setter(obj);
			return obj;
		}

		/// <summary>
		/// Gets the entity's attributes of the given types (all types when null) in the given cultures
		/// (every culture when null).
		/// </summary>
		public static System.Collections.Generic.IEnumerable<IAttribute> GetAttributes(this IEntity entity, System.Collections.Generic.IEnumerable<string> types = null, System.Collections.Generic.IEnumerable<System.Globalization.CultureInfo> cultures = null)
		{
			return entity.GetAttributes(types, cultures);
		}

		/// <summary>
		/// Gets the shape's attribute displays of the given attribute types (all when null).
		/// </summary>
		public static System.Collections.Generic.IEnumerable<IAttributeDisplay> GetAttributeDisplays(this IShape shape)
		{
			return shape.GetAttributeDisplays(null);
		}

		/// <summary>
		/// Null or empty input is returned as is. Otherwise a leading UTF-8 or UTF-16 XML
		/// declaration is removed, line breaks are optionally converted to &lt;br /&gt; after
		/// hyphenation or width wrapping, and soft hyphens become &amp;#173;.
		/// </summary>
		private static string AdjustStringForLocalizeXmlOutput(string s, bool convertLinebreaks, System.Drawing.Graphics g, FontInfo? font, System.Drawing.SizeF pixelSizeLimit, bool forSvgDisplay)
		{
			if (string.IsNullOrEmpty(s))
			{
				return s;
			}
			// Removal only happens when the string starts with the declaration, but Replace then
			// drops every copy of it in the string.
			if (s.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>"))
			{
				s = s.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", "");
			}
			if (s.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?>"))
			{
				s = s.Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>", "");
			}
			string result = s;
			if (convertLinebreaks)
			{
				// An empty pixel limit selects hyphenation through the spell-check service; any
				// other limit selects wrapping by measuring with the given font.
				if (pixelSizeLimit == System.Drawing.SizeF.Empty)
				{
					Evvitor.Base.Framework.Services.ISpellCheckService service = Evvitor.Base.Framework.FrameworkServices.Services.ServiceLocator.Current.GetService<Evvitor.Base.Framework.Services.ISpellCheckService>(null);
					Evvitor.Base.Framework.Services.HyphenateResult hyphenateResult = service.HyphenateParagraph(result, null);

					result = hyphenateResult.Cuts.Aggregate((current, next) => (current.Length != 0) && !string.IsNullOrWhiteSpace(current.Last().ToString()) && !string.IsNullOrWhiteSpace(next) ? current + '\u00AD' + next : current + next);
				}
				else
				{
					// With a limit but no font, result stays s and only the line breaks are
					// converted.
					if (font.HasValue)
					{
						using System.Drawing.Font systemFont = font.Value.ToFont();
						Evvitor.Base.Framework.FrameworkServices.Utilities.StringMeasurement.MeasureString(g, s, systemFont, pixelSizeLimit, out result);
					}
				}

				// CRLF is replaced first so a Windows line break becomes one <br /> rather than
				// two.
				string returnString = result.Replace("\r\n", "<br />").Replace("\r", "<br />").Replace("\n", "<br />");
				s = returnString;
			}
			else
			{
				s = result;
			}

			// The SVG path returns here without HTML encoding.
			if (forSvgDisplay)
			{
				s = s.Replace("\u00AD", "&#173;");
				return s;
			}

			// Soft hyphens are only turned into entities when line breaks were converted;
			// otherwise they reach HtmlEncode as characters.
			if (convertLinebreaks)
			{
				s = s.Replace("\u00AD", "&#173;");
			}

			return System.Web.HttpUtility.HtmlEncode(s);
		}

		/// <summary>
		/// Looks through connectedShape's neighbouring connection shapes of connectionType for an
		/// item of itemType (biggerItem), then links shape.Item to it through an existing or newly
		/// created connection item. New transient shapes go on shape.Diagram. success is false and
		/// the list is empty when no such item is found.
		/// </summary>
		private static System.Collections.Generic.List<IStorable> BuildConnection(
			IStorage storage,
			IShape shape,
			IShape connectedShape,
			string itemType,
			string connectionType,
			out bool success)
		{
			System.Collections.Generic.List<IStorable> newStorables = new(0);
			IItem item = shape.Item;
			Evvitor.Base.Framework.Method.IMethod method = StorageUtility.GetFromApplicationLayerStorage<Evvitor.Base.Framework.Method.IMethod>(storage, als => als.Context.Method);
			// Takes the first match: neighbours of connectedShape whose item has connectionType,
			// then their own neighbours whose item has itemType.
			IItem biggerItem = connectedShape.GetSourceShapes().Concat(connectedShape.GetTargetShapes()).Where(c => c.Item?.Type == connectionType).SelectMany(c => c.GetSourceShapes().Concat(c.GetTargetShapes()).Where(s => s.Item?.Type == itemType)).FirstOrDefault()?.Item;
			if (biggerItem != null)
			{
				success = true;
				// item always is a small item here, checks for an existing connection of correct types
				bool outbound = true;
				// Direction comes from the method's ordered connections for connectionType:
				// outbound when itemType may be the source of shape.Item's type, inbound when only
				// the reverse is defined.
				if (method.ItemTypes[connectionType].OrderedConnections.Any(x => x.SourceKey == itemType && x.TargetKey == item.Type))
				{
					outbound = true;
				}
				else if (method.ItemTypes[connectionType].OrderedConnections.Any(x => x.TargetKey == itemType && x.SourceKey == item.Type))
				{
					outbound = false;
				}
				else
				{
					// When neither direction is defined, a warning is logged and the connection is
					// still built as outbound.
					storage.GetEventLog()
						.LogEvent(
							eventSource: null,
							eventType: System.Diagnostics.TraceEventType.Warning,
							eventId: 0,
							messageTemplate: "No connection for {0} in method. (shape1={1}, shape2={2})",
							propertyValues: new object[] { connectionType, shape.Type, connectedShape.Type });
				}

				// item is reused here to hold the connection item; a connection counts as existing
				// only when its first item on the far side is shape.Item.
				item = null;
				bool createdNewConnectionItem = false;
				if (outbound)
				{
					foreach (IItem checkItem1 in biggerItem.GetTargetItems())
					{
						if (checkItem1.Type.Equals(connectionType))
						{
							IItem checkItem2 = checkItem1.GetTargetItems().FirstOrDefault();
							if (checkItem2 != null && checkItem2.PrimaryKey.Equals(shape.Item.PrimaryKey))
							{
								item = checkItem1;
								break;
							}
						}
					}
				}
				else
				{
					foreach (IItem checkItem1 in biggerItem.GetSourceItems())
					{
						if (checkItem1.Type.Equals(connectionType))
						{
							IItem checkItem2 = checkItem1.GetSourceItems().FirstOrDefault();
							if (checkItem2 != null && checkItem2.PrimaryKey.Equals(shape.Item.PrimaryKey))
							{
								item = checkItem1;
								break;
							}
						}
					}
				}

				IShape newConnectionShape = null;

				// A new connection brings its own storables, which are all collected; a reused
				// connection only gets a new transient shape, typed from the method when a shape
				// type is found.
				if (item == null)
				{
					// Create a new connection
					newConnectionShape = MethodHelper.CreateTransientNewConnectionShape(method, storage, method.ItemTypes[connectionType], shape.Diagram, out System.Collections.Generic.IEnumerable<IStorable> connectionStorables);
					foreach (IStorable newStorable in connectionStorables)
					{
						newStorables.Add(newStorable);
					}

					item = newConnectionShape.Item;
					createdNewConnectionItem = true;
				}
				else
				{
					// Use existing connection
					Evvitor.Base.Framework.Method.IShapeType shapeType = MethodHelper.FindShapeType(method: method, itemType: method.ItemTypes[connectionType], diagram: shape.Diagram);
					newConnectionShape = StorageUtility.EnsureOriginKey<IShape>(entity: storage.CreateTransientShape());
					newConnectionShape.Item = item;
					if (shapeType != null)
					{
						newConnectionShape.Type = shapeType.Name;
					}

					newConnectionShape.Diagram = shape.Diagram;
				}

				// Get connection shapes
				IShape diagramShape = biggerItem.GetShapes().FirstOrDefault(x => x.Diagram != null && x.Diagram.Type == shape.Diagram.Type);
				string biggerItemShapeType;
				if (diagramShape != null)
				{
					biggerItemShapeType = diagramShape.Type;
				}
				else
				{
					biggerItemShapeType = MethodHelper.FindShapeType(
						method,
						StorageUtility.GetFromApplicationLayerStorage<Evvitor.Base.Framework.Method.IMethod>(storage, als => als.Context.Method).ItemTypes[biggerItem.Type],
						shape.Diagram).Name;
				}

				System.Collections.Generic.IEnumerable<IStorable> shapeStorables = MethodHelper.CreateTransientNewShape(method: method, storage: storage, shapeType: method.ShapeTypes[biggerItemShapeType], diagram: shape.Diagram, zIndex: 0, item: biggerItem).ToList();
				foreach (IStorable newStorable in shapeStorables)
				{
					newStorables.Add(newStorable);
				}

				// Despite its name, this is the new shape created above for biggerItem on
				// shape.Diagram.
				IShape smallShape = (IShape)shapeStorables.FirstOrDefault(x => x is IShape);

				/*
					smallItem <-- outbound if true  -->  connectionItem <--- !outbound if true ---> biggerItem
					smallItem --- !outbound if true -->  connectionItem ---  outbound if true ---> biggerItem
				*/
				if (outbound)
				{
					item.AddSourceItem(biggerItem);
					item.AddTargetItem(shape.Item);
					biggerItem.AddTargetItem(item);
					shape.Item.AddSourceItem(item);

					newConnectionShape.AddSourceShape(smallShape);
					newConnectionShape.AddTargetShape(shape);
					smallShape.AddTargetShape(newConnectionShape);
					shape.AddSourceShape(newConnectionShape);
				}
				else
				{
					item.AddTargetItem(biggerItem);
					item.AddSourceItem(shape.Item);
					biggerItem.AddSourceItem(item);
					shape.Item.AddTargetItem(item);

					newConnectionShape.AddTargetShape(smallShape);
					newConnectionShape.AddSourceShape(shape);
					smallShape.AddSourceShape(newConnectionShape);
					shape.AddTargetShape(newConnectionShape);
				}
				// The connection item is only added when it was created here; a reused one already
				// exists in storage.
				if (createdNewConnectionItem)
				{
					newStorables.Add(item);
				}

				newStorables.Add(newConnectionShape);
				newStorables.Add(smallShape);

				return newStorables;
			}

			success = false;
			return newStorables;
		}

		/// <summary>
		/// Walks up from child.Parent until parent's key is found, returning false on a null
		/// parent, null child or no match. For child C under B under A = parent: the stack is C
		/// (with includesChild), B, A; A is popped unless includesParent, and ToArray gives [B, C],
		/// or [C, B] with reversesOrder.
		/// </summary>
		private static bool ContainsFolder(IFolder parent, IFolder child, out IEntity[] intermediateFolders, bool reversesOrder = false, bool includesParent = false, bool includesChild = false)
		{
			intermediateFolders = null;

			if ((parent == null) || (child == null))
			{
				return false;
			}

			System.Collections.Generic.Stack<IFolder> stack = new System.Collections.Generic.Stack<IFolder>();

			if (includesChild)
			{
				stack.Push(child);
			}

			// The walk starts at child.Parent, so a folder is never reported as containing itself.
			stack.Push(child.Parent);

			// At most 100 ancestors are checked, so a deeper parent is not found and a looping
			// parent chain still ends; intermediateFolders stays null on false.
			for (int i = 0; ((stack.Peek() != null) && (i < 100)); i++)
			{
				if (stack.Peek().PrimaryKey.CompareTo(parent.PrimaryKey) == 0)
				{
					if (!includesParent)
					{
						stack.Pop();
					}
					// Stack.ToArray lists the most recently pushed folder first, so the default
					// order runs from the parent side down to the child.
					IEntity[] intermediateShapes = stack.ToArray();
					intermediateFolders = intermediateShapes;
					if (reversesOrder)
					{
						System.Array.Reverse(intermediateFolders);
					}
					return true;
				}

				stack.Push(stack.Peek().Parent);
			}
			return false;
		}

		/// <summary>
		/// Tests the shape's centre against the lane: column lanes check only X, row lanes only Y,
		/// floating lanes both; any other orientation gives false.
		/// </summary>
		private static bool ContainsShape(ILane lane, IShape shape)
		{
			System.Drawing.PointF center = new (x: shape.Position.X + (shape.Size.Width / 2.0f), y: shape.Position.Y + (shape.Size.Height / 2.0f));
			switch (lane.Orientation)
			{
				// Intervals are closed on the left or top and open on the right or bottom: for a
				// lane at X=100 with width 200, a centre at 100 is inside and one at 300 is not.
				case LaneOrientation.ColumnLike:
					if ((center.X >= lane.Position.X) && (center.X < (lane.Position.X + lane.Size.Width)))
					{
						return true;
					}
					break;

				case LaneOrientation.Floating:
					if ((center.X >= lane.Position.X) && (center.X < (lane.Position.X + lane.Size.Width)))
					{
						if ((center.Y >= lane.Position.Y) && (center.Y < (lane.Position.Y + lane.Size.Height)))
						{
							return true;
						}
					}
					break;

				case LaneOrientation.RowLike:
					if ((center.Y >= lane.Position.Y) && (center.Y < (lane.Position.Y + lane.Size.Height)))
					{
						return true;
					}
					break;
			}

			return false;
		}

		/// <summary>
		///     recursively copy graphical dependencies
		/// </summary>
		private static void CopySourceShapesUntilStructureBuilding(IStorage storage, IShape oldShape, IShape newShape)
		{
			// Each source shape of oldShape is copied onto newShape's diagram, with null passed as
			// the item. Its own sources are reused when structure-building and otherwise copied
			// with their item and followed further.
			foreach (IShape sourceShape in oldShape.GetSourceShapes())
			{
				IShape newTransientSourceShape = StorageCopyUtility.CopyTo(storage, storage, sourceShape, null, newShape.Diagram, null, false);
				foreach (IShape sourceSourceShape in sourceShape.GetSourceShapes())
				{
					IShape newTransientSourceSourceShape = sourceSourceShape;
					// Structure-building shapes end the recursion and are linked as they are, not
					// copied.
					if (!sourceSourceShape.IsStructureBuilding())
					{
						newTransientSourceSourceShape = StorageCopyUtility.CopyTo(storage, storage, sourceSourceShape, sourceSourceShape.Item, newShape.Diagram, null, false);
						CopySourceShapesUntilStructureBuilding(storage, sourceSourceShape, newTransientSourceSourceShape);
					}

					// The copied shape sits between its source and newShape, which is the target.
					MethodHelper.ConnectShapes(newTransientSourceShape, newTransientSourceSourceShape, newShape);
				}
			}
		}

		/// <summary>
		///     recursively copy graphical dependencies
		/// </summary>
		private static void CopyTargetShapesUntilStructureBuilding(IStorage storage, IShape oldShape, IShape newShape)
		{
			foreach (IShape targetShape in oldShape.GetTargetShapes())
			{
				// Mirror of the source copy: newShape becomes the source end and the copied or
				// reused shape beyond the link the target.
				IShape newTransientTargetShape = StorageCopyUtility.CopyTo(storage, storage, targetShape, null, newShape.Diagram, null, false);
				foreach (IShape targetTargetShape in targetShape.GetTargetShapes())
				{
					IShape newTransientTargetTargetShape = targetTargetShape;
					if (!targetTargetShape.IsStructureBuilding())
					{
						newTransientTargetTargetShape = StorageCopyUtility.CopyTo(storage, storage, targetTargetShape, targetTargetShape.Item, newShape.Diagram, null, false);
						StorageUtility.CopyTargetShapesUntilStructureBuilding(storage, targetTargetShape, newTransientTargetTargetShape);
					}

					MethodHelper.ConnectShapes(newTransientTargetShape, newShape, newTransientTargetTargetShape);
				}
			}
		}

		/// <summary>
		/// Ensures a structure-building shape's item is linked to an item of type
		/// itemConnection.Value. healed reports success, and the transient storables created on the
		/// way are returned.
		/// </summary>
		private static System.Collections.Generic.List<IStorable> CreateHealedSwimLane(IShape shape, IStorage storage, System.Collections.Generic.KeyValuePair<string, string> itemConnection, System.Collections.Generic.IEnumerable<string> ignoredItemTypes, out bool healed, bool forceDefault = false)
		{
			System.Collections.Generic.List<IStorable> newStorables = new(0);
			healed = false;

			IItem item = shape.Item;
			// Shapes of ignored item types and shapes that are not structure-building need nothing
			// and count as healed.
			if (ignoredItemTypes.Contains(item.Type) || !shape.IsStructureBuilding())
			{
				healed = true;
			}
			else
			{
				// Counts as already healed when the connected item has a shape on this diagram
				// whose connected shape is this shape and which has a neighbour whose item is of
				// type Value.
				IItem connectedItem = item.GetConnectedItem(connectedItemType: itemConnection.Value, connectionItemType: itemConnection.Key);
				if (connectedItem != null)
				{
					IShape connectedShape = connectedItem.GetShapes().FirstOrDefault(x => x.Diagram.Equals(shape.Diagram) &&
																								  (x.GetConnectedShape() != null) &&
																								  x.GetConnectedShape().Equals(shape));
					if (connectedShape != null)
					{
						if (connectedShape.GetSourceShapes().Any(x => (x.Item != null) && (x.Item.Type == itemConnection.Value)) ||
							connectedShape.GetTargetShapes().Any(x => (x.Item != null) && (x.Item.Type == itemConnection.Value)))
						{
							healed = true;
							return newStorables;
						}
					}
				}

				// Unconnected?
				int sourceBuildingConnections = shape.GetConnectedSourceShapes().Count(x => x.IsStructureBuilding());
				int targetBuildingConnections = shape.GetConnectedTargetShapes().Count(x => x.IsStructureBuilding());

				// Sources are tried before targets, so with one of each only the source building
				// is connected; each candidate is tried until BuildConnection succeeds.
				if ((sourceBuildingConnections == 1) || forceDefault)
				{
					// Connect this
					foreach (IShape sourceBuilding in shape.GetConnectedSourceShapes().Where(x => x.IsStructureBuilding()))
					{
						bool success;
						foreach (IStorable newStorable in StorageUtility.BuildConnection(
							storage,
							shape,
							sourceBuilding,
							itemConnection.Key,
							itemConnection.Value,
							out success))
						{
							newStorables.Add(newStorable);
						}

						if (success)
						{
							healed = true;
							break;
						}
					}
				}

				// Targets are only tried when the source side did not heal, so at most one
				// connection is built.
				if (((targetBuildingConnections == 1) || forceDefault) && !healed)
				{
					// Connect this
					foreach (IShape targetBuilding in shape.GetConnectedTargetShapes().Where(x => x.IsStructureBuilding()))
					{
						bool success;
						foreach (IStorable newStorable in StorageUtility.BuildConnection(
							storage,
							shape,
							targetBuilding,
							itemConnection.Key,
							itemConnection.Value,
							out success))
						{
							newStorables.Add(newStorable);
						}

						if (success)
						{
							healed = true;
							break;
						}
					}
				}
			}

			return newStorables;
		}

		/// <summary>
		/// Returns false unless both values are DateTime; strings are not parsed.
		/// </summary>
		private static bool DateTimeValueEquals(object attributeValue1, object attributeValue2, System.Func<System.DateTime, System.DateTime, bool> comparer)
		{
			if (attributeValue1 is System.DateTime date1)
			{
				if (attributeValue2 is System.DateTime date2)
				{
					// ToUniversalTime treats Unspecified values as local, so with a local offset
					// of +2 hours, 00:30 becomes 22:30 of the previous UTC day before the comparer
					// runs.
					System.DateTime aProjectTime = date1.ToUniversalTime();
					System.DateTime aSelectedTime = date2.ToUniversalTime();
					return comparer(aProjectTime, aSelectedTime);
				}
			}

			return false;
		}

		/// <summary>
		/// Depth-first collection of storable and its transitive direct dependencies into
		/// resultCollector, keyed by primary key and restricted by filter; null arguments or a
		/// storable without storage throw.
		/// </summary>
		private static void GetDependencies(this IStorable storable, System.Collections.Generic.Dictionary<IPrimaryKey, IStorable> parentDependencies, System.Collections.Generic.Dictionary<IPrimaryKey, IStorable> resultCollector, System.Predicate<IStorable> filter)
		{
			if (storable == null)
			{
				throw new System.ArgumentNullException(paramName: nameof(storable));
			}

			if (parentDependencies == null)
			{
				throw new System.ArgumentNullException(paramName: nameof(parentDependencies));
			}

			if (resultCollector == null)
			{
				throw new System.ArgumentNullException(paramName: nameof(resultCollector));
			}

			if (storable.Storage == null)
			{
				throw new System.ArgumentException(message: "Storable is not associated with a storage", paramName: nameof(storable));
			}

			// Also makes shared dependencies, such as both branches of a diamond, get explored
			// only once.
			if (resultCollector.ContainsKey(key: storable.PrimaryKey))
			{
				// The dependendencies were already explored
				return;
			}

			// A storable rejected by filter is neither collected nor explored, so its dependencies
			// are skipped as well.
			if ((filter == null) || filter(obj: storable))
			{
				resultCollector.Add(key: storable.PrimaryKey, value: storable);

				System.Collections.Generic.Dictionary<IPrimaryKey, IStorable> parentDependenciesWithAdditionalStorable = new(parentDependencies)
				{
					{ storable.PrimaryKey, storable },
				};

				System.Collections.Generic.IEnumerable<IStorable> directDependencies = StorageUtility.GetDirectDependencies(storable, filter);
				foreach (IStorable directDependency in directDependencies)
				{
					// A direct dependency that is the storable itself or a key in
					// parentDependencies throws InvalidOperationException.
					if (parentDependenciesWithAdditionalStorable.ContainsKey(key: directDependency.PrimaryKey))
					{
						throw new System.InvalidOperationException(
							message: string.Format(
								format: "There was a cycle detected in GetDependencies method for discovering all dependencies of the storable {0}",
								arg0: storable.PrimaryKey));
					}

					GetDependencies(
						storable: directDependency,
						parentDependencies: parentDependencies,
						resultCollector: resultCollector,
						filter: filter);
				}
			}
		}

		/// <summary>
		/// Finds the display text for a stored selection value, trying in order the completed
		/// selectable values by key, the selectable values by text key, the method's value types by
		/// key, and finally localizing the raw string; a blank value gives an empty string.
		/// </summary>
		private static string GetDisplayOfSelectionValue(Evvitor.Base.Framework.Method.IMethod method, Evvitor.Base.Framework.Method.IAttributeType attributeType, System.Globalization.CultureInfo dataCulture, IEntity entity, string stringValue)
		{
			if (string.IsNullOrWhiteSpace(value: stringValue))
			{
				return string.Empty;
			}

			Evvitor.Base.Framework.Method.ISelectableValue value = attributeType.CompleteSelectableValues(method.FindEntityType(entity: entity), entity: entity).GetValue(key: stringValue);
			if (value != null)
			{
				return FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(value, entity.Storage, dataCulture, Evvitor.Base.Framework.FrameworkServices.Configuration.CultureVariant.Standard);
			}

			value = attributeType.SelectableValues(entity: entity).FirstOrDefault(s => s.TextKey == stringValue);
			if (value != null)
			{
				return FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(value, entity.Storage, dataCulture, Evvitor.Base.Framework.FrameworkServices.Configuration.CultureVariant.Standard);
			}

			value = method.ValueTypes.GetValue(key: stringValue);
			if (value != null)
			{
				return FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(value, entity.Storage, dataCulture, Evvitor.Base.Framework.FrameworkServices.Configuration.CultureVariant.Standard);
			}

			return StorageUtility.GetFromApplicationLayerStorage<string>(entity.Storage, als => als.Context.GetStrings(dataCulture).Localize(stringValue));
		}

		/// <summary>
		/// Maps depth to ancestor: 0 is firstParentFolder and each later index is the parent of the
		/// previous one. A chain that ends early fills the rest with null, so depth 3 from A with
		/// root parent B gives {0: A, 1: B, 2: null}; a depth of zero or less gives an empty
		/// dictionary.
		/// </summary>
		private static System.Collections.Generic.Dictionary<int, IFolder> GetParentFolders(IFolder firstParentFolder, int relationDepth)
		{
			System.Collections.Generic.Dictionary<int, IFolder> result = new ();
			for (int i = 0; i < relationDepth; i++)
			{
				result[i] = i == 0 ? firstParentFolder : result[i - 1]?.Parent;
			}

			return result;
		}

		/// <summary>
		///     Gets the actual storage object behind the specified storage, including nested StorageBacking objects.
		/// </summary>
		private static IStorage GetRealStorage(this IStorage storage)
		{
			IStorage realStorage = storage;
			// A null BackingStorage is not an IStorageBacking, so the loop stops and null is
			// returned.
			while (realStorage is IStorageBacking)
			{
				realStorage = ((IStorageBacking)realStorage).BackingStorage;
			}

			return realStorage;
		}

		/// <summary>
		/// Decides whether an entity may be deleted, recursing through shapes' items, items' linked
		/// diagrams and diagrams' shapes; visited holds keys already checked in this call tree.
		/// </summary>
		private static bool IsDeletable(this IEntity entity, System.Collections.Generic.HashSet<IPrimaryKey> visited)
		{
			if (entity == null)
			{
				throw new Evvitor.Base.Framework.Exceptions.ParameterException(parameterName: nameof(entity), methodOrPropertyName: nameof(IsDeletable));
			}

			// A key already visited counts as deletable, which ends the recursion and leaves the
			// answer to the checks still running further up.
			if (visited.Contains(item: entity.PrimaryKey))
			{
				return true;
			}

			visited.Add(item: entity.PrimaryKey);
			if (entity is IShape shape)
			{
				Evvitor.Base.Framework.Method.IMethod method = shape.Storage.GetFromApplicationLayerStorage<Evvitor.Base.Framework.Method.IMethod>(als => als.Context.Method);

				// Without a method in the application layer, a shape is never deletable.
				if (method == null)
				{
					return false;
				}

				if (shape.Diagram != null)
				{
					Evvitor.Base.Framework.Configuration.ReadOnlyCollectionContext context = shape.Diagram.GetReadOnlyCollectionContext();

					// Shapes on diagrams whose read-only context is Diagram or All are not
					// deletable.
					if ((context == Evvitor.Base.Framework.Configuration.ReadOnlyCollectionContext.Diagram) || (context == Evvitor.Base.Framework.Configuration.ReadOnlyCollectionContext.All))
					{
						return false;
					}
				}

				// A structure-building shape that is not an interface shape inherits its item's
				// result.
				if (shape.IsStructureBuilding() && !shape.IsInterfaceShape() && (shape.Item != null) && !shape.Item.IsDeletable(visited: visited))
				{
					return false;
				}

				// check for connection items in inbound connections
				foreach (IShape sourceShape in shape.GetSourceShapes())
				{
					foreach (IShape sourceSourceShape in sourceShape.GetSourceShapes())
					{
						// The limits come from this shape's reference in the method, while the
						// counts are taken from the neighbour on the far side of each inbound
						// connection.
						Evvitor.Base.Framework.Method.ShapeRef thisShape = method.GetDiagramShapeReference(shape);
						if (thisShape != null)
						{
							int count = sourceSourceShape.GetTargetShapes().Count();
							int count1 = sourceSourceShape.GetSourceShapes().Count();
							// Not deletable when the neighbour's inbound count fits this shape's
							// inbound range and its outbound count is below the minimum outbound:
							// with a minimum outbound of 1 and inbound range 0–2, a neighbour with
							// one source and no targets blocks deletion. The second clause swaps
							// the roles when an in/out switch is allowed.
							if (((count1 >= thisShape.GetMinInbound()) && (count1 <= thisShape.GetMaxInbound()) && (count < thisShape.GetMinOutbound())) ||
								((count1 >= thisShape.GetMinOutbound()) && (count1 <= thisShape.GetMaxOutbound()) && (count < thisShape.GetMinInbound()) && thisShape.InOutboundSwitchAllowed))
							{
								return false;
							}
						}
					}
				}

				foreach (IShape targetShape in shape.GetTargetShapes())
				{
					foreach (IShape targetTargetShape in targetShape.GetTargetShapes())
					{
						Evvitor.Base.Framework.Method.ShapeRef thisShape = method.GetDiagramShapeReference(shape);
						if (thisShape != null)
						{
							int count = targetTargetShape.GetTargetShapes().Count();
							int count1 = targetTargetShape.GetSourceShapes().Count();
							// Same test for outbound connections, with inbound and outbound roles
							// exchanged.
							if (((count >= thisShape.GetMinOutbound()) && (count <= thisShape.GetMaxOutbound()) && (count1 < thisShape.GetMinInbound())) ||
								((count >= thisShape.GetMinInbound()) && (count <= thisShape.GetMaxInbound()) && (count1 < thisShape.GetMinOutbound()) && thisShape.InOutboundSwitchAllowed))
							{
								return false;
							}
						}
					}
				}
			}

			// An entity whose is-not-deletable attribute is true is never deletable.
			if (entity.GetAttributeValue<bool>("application/x-attribute.is-not-deletable", null))
			{
				return false;
			}

			if (entity is IItem item)
			{
				foreach (IDiagram diagram in item.GetLinkedDiagrams())
				{
					// An item is blocked by any linked diagram that is not deletable, and a
					// diagram by any structure-building, non-interface shape whose item is not
					// deletable.
					if (IsDeletable(diagram, visited: visited) == false)
					{
						return false;
					}
				}
			}

			if (entity is IDiagram diagram1)
			{
				foreach (IShape shape1 in diagram1.GetShapes())
				{
					if (shape1.IsStructureBuilding() && !shape1.IsInterfaceShape() && (shape1.Item != null) && !shape1.Item.IsDeletable(visited: visited))
					{
						return false;
					}
				}
			}

			// Users are never deletable, whatever the earlier checks found.
			if (entity is IUser)
			{
				return false;
			}

			return true;
		}
    }
}
