namespace Evvitor
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Base.Framework;
	using Base.Framework.FrameworkServices.Storage;
	using Base.Framework.FrameworkServices.Storage.ApplicationLayer;
	using Base.Framework.FrameworkServices.Utilities;
	using Base.Framework.Method;
	using Configuration = Base.Framework.Configuration;

	/// <summary>
	/// Contains extensions for methods with storable data.
	/// </summary>
	public static class AssociationDiagramExtensions
	{
		/// <summary>
		/// Retrieves the diagrams from the supplied list that are not association diagrams.
		/// </summary>
		/// <param name="diagrams">The collection of diagrams.</param>
		/// <returns>A list of non-association diagrams.</returns>
		public static IEnumerable<IDiagram> ExcludeAssociationDiagrams ( this IEnumerable<IDiagram> diagrams )
		{
			// A null sequence yields an empty one, so callers can chain without checking.
			if ( diagrams == null )
				return Enumerable.Empty<IDiagram> ();

			// Filtering is deferred. A null element passes through, because IsAssociationDiagram
			// treats null as a non-association diagram.
			return diagrams.Where ( d => !d.IsAssociationDiagram());
		}

		/// <summary>
		/// Gets the association diagram for the specified element.
		/// </summary>
		/// <param name="entity">The requested element. Element can be a diagram, item or a shape.</param>
		/// <returns>The association diagram.</returns>
		public static IDiagram GetAssociationDiagram ( this IEntity entity )
		{
			IDiagram associationDiagram = null;

			if ( entity is IDiagram diagram )
			{
				TryGetAssociationDiagram ( diagram, out associationDiagram );
			}
			else if ( entity is IItem item )
			{
				TryGetAssociationDiagram ( item, out associationDiagram );
			}
			else if ( entity is IShape shape )
			{
				// A shape without an item has nothing to look up, so the result is null.
				IItem shapeItem = shape.Item;
				if ( shapeItem == null )
					return null;

				TryGetAssociationDiagram ( shapeItem, out associationDiagram );
			}

			return associationDiagram;
		}

		/// <summary>
		/// Evaluates the <paramref name="diagram"/> if it is an association diagram and returns the center shape
		/// which is the corresponding shape in the item diagram.
		/// If the selected diagram is an item diagram or not supplied this method will return <c>null</c>.
		/// </summary>
		/// <param name="diagram">The diagram to search the center shape.</param>
		/// <returns>The center shape if diagram are presented.</returns>
		public static IShape GetCenterShape ( this IDiagram diagram )
		{
			if ( diagram == null )
				return null;

			if ( !diagram.IsAssociationDiagram())
			{
				// This reassigns the parameter, so the center shape is searched in the association
				// diagram and not in the diagram passed in.
				if( !diagram.TryGetAssociationDiagram ( out diagram ) )
					return null;
			}

			// SingleOrDefault returns null when no structure-building shape exists and throws when
			// there is more than one.
			return diagram.GetShapes ().SingleOrDefault ( s => s.IsStructureBuilding () );
		}

		/// <summary>
		/// Gets or creates an association diagram for the specified element.<br/>
		/// If there is no diagram is linked to the item then it will create one.
		/// </summary>
		/// <param name="entity">The linked item or the diagram or the shape of the item.</param>
		/// <returns>The linked association diagram or <see langword="null"/> if there is no linked association diagram.</returns>
		public static IDiagram GetOrCreateAssociationDiagram ( this IEntity entity )
		{
			IDiagram associationDiagram = null;

			if ( entity is IDiagram diagram )
			{
				TryGetOrCreateAssociationDiagram ( diagram, out associationDiagram );
			}
			else if ( entity is IItem item )
			{
				TryGetOrCreateAssociationDiagram ( item, out associationDiagram );
			}
			else if ( entity is IShape shape )
			{
				// A shape without an item cannot get or create an association diagram, so the
				// result is null.
				IItem shapeItem = shape.Item;
				if ( shapeItem == null )
					return null;

				TryGetOrCreateAssociationDiagram ( shapeItem, out associationDiagram );
			}

			return associationDiagram;
		}

		/// <summary>
		/// Determines whether the supplied diagram is an association diagram.
		/// </summary>
		/// <param name="diagram">The diagram to be examined.</param>
		/// <returns>Returns <c>true</c> if the supplied diagram is an association diagram, otherwise <c>false</c>.</returns>
		public static bool IsAssociationDiagram ( this IDiagram diagram )
		{
			// A null diagram or a null type becomes an empty string, so the type check below never
			// sees null and returns false.
			var diagramType = diagram?.Type ?? string.Empty;
			return IsAssociationDiagramType ( diagramType );
		}

		/// <summary>
		/// Determines whether the supplied diagram type is an association diagram.
		/// </summary>
		/// <param name="diagramType">The diagram type to be examined.</param>
		/// <returns>Returns <c>true</c> if the supplied diagram is an association diagram, otherwise <c>false</c>.</returns>
		public static bool IsAssociationDiagramType ( string diagramType )
		{
			// The diagram type must not be null, because StartsWith is called on it whenever it is
			// not the exact function allocation type.
			return diagramType == "MT_FUNC_ALLOC_DGM" || diagramType.StartsWith ( "MTA_" );
		}

		/// <summary>
		/// Determines whether the specified shape is a center shape in an association diagram.
		/// </summary>
		/// <remarks>
		///		Center shapes are shapes that represent the item that the association diagram is for.
		///		<example>
		///			If a function is in a function allocation diagram, then the center shape
		///			is the function shape that the function allocation diagram is allocated to.
		///		</example>
		/// </remarks>
		/// <param name="shape">The shape to determine if it is a center shape.</param>
		/// <returns><c>true</c>, if the specified shape is a center shape; otherwise, <c>false</c>.</returns>
		public static bool IsCenterShape ( this IShape shape )
		{
			// Only shapes inside an association diagram can be center shapes.
			if ( shape == null || shape.Diagram == null || !shape.Diagram.IsAssociationDiagram())
				return false;

			var centerShape = shape.Diagram.GetCenterShape ();
			// Shapes are matched by origin key rather than by reference, so another instance of
			// the center shape also counts.
			return shape.OriginKey == centerShape?.OriginKey;
		}

		/// <summary>
		/// Retrieves the linked association diagram from the item stored in the supplied <paramref name="diagram"/>.<br/>
		/// The search criteria is decided by the linked diagram type of the method.
		/// </summary>
		/// <param name="diagram">The diagram that holds the linked object item.</param>
		/// <param name="associationDiagram">The associatedDiagram.</param>
		/// <returns><see langword="true"/> if there is already an association diagram; otherwise, <see langword="false"/>.</returns>
		public static bool TryGetAssociationDiagram ( this IDiagram diagram, out IDiagram associationDiagram )
		{
			associationDiagram = null;

			if ( diagram == null )
				return false;

			IItem item = DiagramHelper.GetLinkedObjectItem ( diagram );
			if ( item == null )
				return false;

			IMethod method = diagram.Storage.GetFromApplicationLayerStorage ( als => als.Context.Method );
			if ( method == null )
				return false;

			// Find the mapping for the diagram
			if ( !( method.FindEntityType ( diagram ) is IDiagramType entityType ) )
				return false;

			if ( string.IsNullOrWhiteSpace ( entityType.AssociationDiagram ) )
				return false;

			// One item can link several association diagrams of the same type. Matching the
			// originkey attribute against this diagram's key picks the one that was created for
			// this diagram.
			var allAssociationDiagrams = item.GetLinkedDiagrams ( entityType.AssociationDiagram ).Where ( d => d.GetAttributeValue<string> ( "application/x-attribute.originkey" ) == diagram.OriginKey ).ToArray ();

			if ( allAssociationDiagrams.Length > 1 )
			{
				// Duplicates are only logged; the first match is used.
				LoggingUtility.LogWarning ( diagram.GetEventLog (), 0, "The element with the origin key {OriginKey} has more than one association diagram.", diagram.OriginKey );
			}

			associationDiagram = allAssociationDiagrams.FirstOrDefault ();

			return associationDiagram != null;
		}

		/// <summary>
		/// Retrieves the linked association diagram from the item stored in the supplied <paramref name="entity"/>.<br/>
		/// The search criteria is decided by the linked diagram type of the method.
		/// </summary>
		/// <param name="entity">The entity with information of the linked item.</param>
		/// <param name="associationDiagram">The associatedDiagram.</param>
		/// <returns><see langword="true"/> if there is already an association diagram; otherwise, <see langword="false"/>.</returns>
		public static bool TryGetAssociationDiagram ( this IEntity entity, out IDiagram associationDiagram )
		{
			associationDiagram = null;

			if ( entity is IDiagram diagram )
			{
				return TryGetAssociationDiagram ( diagram, out associationDiagram );
			}

			if ( entity is IItem item )
			{
				return TryGetAssociationDiagram ( item, out associationDiagram );
			}

			return false;
		}

		/// <summary>
		/// Retrieves the linked association diagram from the supplied <paramref name="item"/>.<br/>
		/// The search criteria is decided by the linked diagram type of the method.
		/// </summary>
		/// <param name="item">The item that holds the linked object.</param>
		/// <param name="associationDiagram">The associatedDiagram.</param>
		/// <returns><see langword="true"/> if there is already an association diagram; otherwise, <see langword="false"/>.</returns>
		public static bool TryGetAssociationDiagram ( this IItem item, out IDiagram associationDiagram )
		{
			associationDiagram = null;

			if ( item == null )
				return false;

			IMethod method = item.Storage.GetFromApplicationLayerStorage ( als => als.Context.Method );
			if ( method == null )
				return false;

			// Find the mapping for the diagram
			IItemType entityType = method.FindEntityType ( item ) as IItemType;
			if ( entityType == null )
				return false;

			if ( string.IsNullOrWhiteSpace ( entityType.AssociationDiagram ) )
				return false;

			// The originkey attribute must equal the item's own key, so diagrams created for the
			// item's diagrams are not returned here.
			var allAssociationDiagrams = item.GetLinkedDiagrams ( entityType.AssociationDiagram ).Where ( d => d.GetAttributeValue<string> ( "application/x-attribute.originkey" ) == item.OriginKey ).ToArray ();

			if ( allAssociationDiagrams.Length > 1 )
			{
				// Duplicates are only logged; the first match is used.
				LoggingUtility.LogWarning ( item.GetEventLog (), 0, "The element with the origin key {OriginKey} has more than one association diagram.", item.OriginKey );
			}

			associationDiagram = allAssociationDiagrams.FirstOrDefault ();

			return associationDiagram != null;
		}

		/// <summary>
		/// Tries to retrieves the entity from the <paramref name="associationDiagram"/>.
		/// </summary>
		/// <param name="associationDiagram">The association diagram.</param>
		/// <param name="entity">The entity.</param>
		/// <returns><see langword="true"/> if the entity is found; otherwise, <see langword="false"/>.</returns>
		public static bool TryGetEntityFromAssociationDiagram(this IDiagram associationDiagram, out IEntity entity)
		{
			entity = null;
			if(associationDiagram == null || !associationDiagram.IsAssociationDiagram())
				return false;

			// Use an invariant culture since we are reading an entity from GUID key
			var originKey = associationDiagram.GetAttributeValue<string> ( "application/x-attribute.originkey", System.Globalization.CultureInfo.InvariantCulture );
			if ( string.IsNullOrWhiteSpace ( originKey ) )
				return false;

			// The entity may be a diagram or an item, depending on which overload created the
			// association diagram.
			entity = associationDiagram.Storage.LoadByOriginKey<IEntity> ( originKey );
			return entity != null;
		}

		/// <summary>
		/// Tries to retrieves the linked association diagram from the <paramref name="entity"/>.<br/>
		/// If there is no linked diagram is linked to the item then it will create one.
		/// </summary>
		/// <param name="entity">The linked entity or the diagram of the entity or the shape of the entity.</param>
		/// <param name="associationDiagram">The associatedDiagram.</param>
		/// <returns><see langword="true"/> if the association diagram is found or created; otherwise, <see langword="false"/>.</returns>
		public static bool TryGetOrCreateAssociationDiagram ( this IEntity entity, out IDiagram associationDiagram )
		{
			associationDiagram = null;

			if ( entity == null )
				return false;

			if ( entity is IDiagram diagram )
			{
				return TryGetOrCreateAssociationDiagram ( diagram, out associationDiagram );
			}

			if ( entity is IItem item )
			{
				return TryGetOrCreateAssociationDiagram ( item, out associationDiagram );
			}

			return false;
		}

		/// <summary>
		/// Tries to retrieves the linked association diagram from the supplied <paramref name="item"/>.<br/>
		/// If there is no linked diagram is linked to the item then it will create one.
		/// </summary>
		/// <param name="item">The item that holds the linked object.</param>
		/// <param name="associationDiagram">The associatedDiagram.</param>
		/// <returns><see langword="true"/> if the association diagram is found or created; otherwise, <see langword="false"/>.</returns>
		public static bool TryGetOrCreateAssociationDiagram ( this IItem item, out IDiagram associationDiagram )
		{
			associationDiagram = null;

			if ( item == null )
				return false;

			IMethod method = item.Storage.GetFromApplicationLayerStorage ( als => als.Context.Method );
			if ( method == null )
				return false;

			// Find the mapping for the object
			IItemType entityType = method.FindEntityType ( item ) as IItemType;
			// The mapping is required up front because creation takes the center shape type from
			// it, so no diagram is created without one.
			if ( entityType == null
				|| string.IsNullOrWhiteSpace ( entityType.AssociationDiagram )
				|| !entityType.DiagramMappings.TryGetValue ( entityType.AssociationDiagram, out DiagramMapping mapping ) )
			{
				return false;
			}

			// Diagram is a default association diagram
			if ( TryGetAssociationDiagram ( item , out associationDiagram ) )
				return true;

			// If the association diagram does not exist, we need to create one
			if ( associationDiagram == null )
			{
				//Subsequently we need to lock the item (also used in function diagram process)
				IEntity lockingObject = ( item as EntityProxy )?.OriginEntity ?? item;
				// This is double-checked locking. Proxies are resolved to their origin entity so
				// that all views of the same item share one monitor.
				lock ( lockingObject )
				{
					//Check again because of the multi threading
					if ( TryGetAssociationDiagram ( item , out associationDiagram ) )
						return true;

					if ( associationDiagram == null )
					{
						using ( var scope = new TransactionScope ( item.Storage ) )
						{
							// The origin key is ensured before the first store, so the new diagram
							// is stored with a key.
							associationDiagram = item.Storage.CreateTransientDiagram ().EnsureOriginKey ();
							associationDiagram.Type = entityType.AssociationDiagram;
							//do not set origin key because the item already has its origin key
							associationDiagram.Storage.StoreWithDependencies ( associationDiagram );

							// inherit readonly context
							associationDiagram.SetAttributeValue ( "application/x-attribute.readonly-context", System.Globalization.CultureInfo.InvariantCulture, EnumUtility.Max ( (Configuration.ReadOnlyContext) (int) ( item.GetShapes ().FirstOrDefault ( x => x.IsStructureBuilding () && !x.IsInterfaceShape () )?.Diagram.GetAttributeValue<Configuration.ReadOnlyContext> ( "application/x-attribute.readonly-context", System.Globalization.CultureInfo.InvariantCulture ) ?? 0 ),
								item.GetAttributeValue<Configuration.ReadOnlyContext> ( "application/x-attribute.readonly-context", System.Globalization.CultureInfo.InvariantCulture ) ) );

							// inherit readonly collection context
							associationDiagram.SetAttributeValue ( "application/x-attribute.readonly-collection-context", System.Globalization.CultureInfo.InvariantCulture, EnumUtility.Max ( (Configuration.ReadOnlyCollectionContext) (int) ( item.GetShapes ().FirstOrDefault ( x => x.IsStructureBuilding () && !x.IsInterfaceShape () )?.Diagram.GetAttributeValue<Configuration.ReadOnlyCollectionContext> ( "application/x-attribute.readonly-collection-context", System.Globalization.CultureInfo.InvariantCulture ) ?? 0 ),
								item.GetAttributeValue<Configuration.ReadOnlyCollectionContext> ( "application/x-attribute.readonly-collection-context", System.Globalization.CultureInfo.InvariantCulture ) ) );

							// supply the original key
							associationDiagram.SetAttributeValue ( "application/x-attribute.originkey", System.Globalization.CultureInfo.InvariantCulture, item.OriginKey );

							// This ties the new diagram and its center shape to the item's release
							// version.
							associationDiagram.ReleaseVersionEntity = item;
							item.AddLinkedDiagram ( associationDiagram );

							// Fill the center item with data.
							var centerShapeType = mapping.OrderedShapes.FirstOrDefault ( x => x.IsStructureBuilding );
							// The mapping must contain a structure-building shape type; otherwise
							// centerShapeType is null and reading Key throws inside the scope.
							var shape = method.CreateNewShape ( associationDiagram.Storage, centerShapeType.Key, associationDiagram, item: item );
							shape.ReleaseVersionEntity = item;
							item.Storage.StoreWithDependencies ( associationDiagram, shape );

							// Commit comes last. Any exception before it disposes the scope
							// without committing, so nothing is kept.
							scope.Commit ();
						}
					}
				}
			}

			// This is reached only after a successful creation, because the failed lookups leave
			// associationDiagram null.
			return true;
		}

		/// <summary>
		/// Tries to retrieves the linked association diagram from the <paramref name="diagram"/>.<br/>
		/// If there is no linked diagram is linked to the item then it will create one.
		/// </summary>
		/// <param name="diagram">The diagram that holds the linked object item.</param>
		/// <param name="associationDiagram">The associatedDiagram.</param>
		/// <returns><see langword="true"/> if the association diagram is found or created; otherwise, <see langword="false"/>.</returns>
		public static bool TryGetOrCreateAssociationDiagram ( this IDiagram diagram, out IDiagram associationDiagram )
		{
			associationDiagram = null;

			if ( diagram == null )
				return false;

			// Means this is an association diagram itself
			if ( diagram.IsAssociationDiagram() || diagram.IsReleaseCycleDiagram () )
				return false;

			IItem item = DiagramHelper.GetLinkedObjectItem ( diagram );
			if ( item == null )
				return false;

			IMethod method = diagram.Storage.GetFromApplicationLayerStorage ( als => als.Context.Method );
			if ( method == null )
				return false;

			// Find the mapping for the diagram
			if ( !( method.FindEntityType ( diagram ) is IDiagramType entityType )
				|| !( method.FindEntityType ( item ) is IItemType itemType )
				|| string.IsNullOrWhiteSpace ( entityType.AssociationDiagram )
				|| !itemType.DiagramMappings.TryGetValue ( entityType.AssociationDiagram, out DiagramMapping mapping ) )
			{
				return false;
			}

			// Diagram is a default association diagram
			associationDiagram = item.GetLinkedDiagrams ( entityType.AssociationDiagram ).FirstOrDefault ( d => d.GetAttributeValue<string> ( "application/x-attribute.originkey" ) == diagram.OriginKey );

			// If the association diagram does not exist, we need to create one
			if ( associationDiagram == null )
			{
				//Subsequently we need to lock the item (also used in function diagram process)
				IEntity lockingObject = ( diagram as EntityProxy )?.OriginEntity ?? diagram;
				// This locks on the diagram, resolved to its origin entity, and not on the item,
				// so two different diagrams of the same item can create diagrams concurrently.
				lock ( lockingObject )
				{
					//Check again because of the multi threading
					associationDiagram = item.GetLinkedDiagrams ( entityType.AssociationDiagram ).FirstOrDefault ( d => d.GetAttributeValue<string> ( "application/x-attribute.originkey" ) == diagram.OriginKey );

					if ( associationDiagram == null )
					{
						using ( var scope = new TransactionScope ( diagram.Storage ) )
						{
							associationDiagram = item.Storage.CreateTransientDiagram ().EnsureOriginKey();
							associationDiagram.Type = entityType.AssociationDiagram;
							//do not set origin key because the item already has its origin key
							associationDiagram.Storage.StoreWithDependencies ( associationDiagram );

							// supply the original key
							associationDiagram.SetAttributeValue ( "application/x-attribute.originkey", System.Globalization.CultureInfo.InvariantCulture, diagram.OriginKey );

							// inherit readonly context, readonly collection context from diagram
							associationDiagram.SetAttributeValue ( "application/x-attribute.readonly-context", System.Globalization.CultureInfo.InvariantCulture, diagram.GetAttributeValue ( "application/x-attribute.readonly-context", System.Globalization.CultureInfo.InvariantCulture ) );
							// Both read-only attributes are copied unchanged from the source
							// diagram, with no combining.
							associationDiagram.SetAttributeValue ( "application/x-attribute.readonly-collection-context", System.Globalization.CultureInfo.InvariantCulture, diagram.GetAttributeValue ( "application/x-attribute.readonly-collection-context", System.Globalization.CultureInfo.InvariantCulture ) );

							associationDiagram.ReleaseVersionEntity = diagram;
							item.AddLinkedDiagram ( associationDiagram );

							// Fill the center item with data.
							var centerShapeType = mapping.OrderedShapes.FirstOrDefault ( x => x.IsStructureBuilding );
							var shape = method.CreateNewShape ( associationDiagram.Storage, centerShapeType.Key, associationDiagram, item: item );
							shape.ReleaseVersionEntity = diagram;
							diagram.Storage.StoreWithDependencies ( associationDiagram, shape );

							scope.Commit ();
						}
					}
				}
			}

			return true;
		}
	}
}
