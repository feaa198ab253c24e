using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	/// <summary>
	/// Converter operation class for removing wrong connection shapes.
	/// The method CustomEntityOperationBase.Run is performed on each entity in the storage.
	/// Connections are only supposed to have one Connection Shape. Some connection have an other Shape (Red triangle)
	/// </summary>
	public class EnsureMaxOneConnectionShape : CustomOperationBase
	{
		/// <summary>
		/// Method Converter operation
		/// </summary>
		/// <param name="storage">The storage to be cleansed</param>
		/// <param name="options">The converter options of the convert call</param>
		public override bool Run(IStorage storage, ConverterOptions options)
		{
			var allItems = storage.FindEntities<IItem>(ItemKind.CXN.YieldThis());
			return Perform(allItems);
		}

		/// <summary>
		/// Method Converter operation
		/// </summary>
		/// <param name="entities">The entities to clean up</param>
		/// <param name="options">The converter options of the convert call</param>
		public override bool Run(System.Collections.Generic.IEnumerable<IEntity> entities, ConverterOptions options)
		{
			return Perform(System.Linq.Enumerable.OfType<IItem>(entities));
		}

		/// <summary>
		/// Method Converter operation
		/// <para>ATTENTION: This method got called on leaving the designer. Entity could be newly created at this moment (empty CDK).</para>
		/// </summary>
		/// <param name="entity">The entity to clean up</param>
		/// <param name="options">The converter options of the convert call</param>
		public override bool Run(IEntity entity, ConverterOptions options)
		{
			// A non-item yields a null element, which IsRelevantItem filters out.
			return Perform((entity as IItem).YieldThis());
		}

		/// <summary>
		/// Check if this method is relevant for this item
		/// </summary>
		/// <param name="item">The item</param>
		/// <returns>True if this method is relevant</returns>
		private bool IsRelevantItem(IItem item)
		{
			//we want to convert only items of type CXN
			return item != null && item.Kind.Equals(ItemKind.CXN);
		}

		/// <summary>
		/// Perform this converter on the given items
		/// </summary>
		/// <param name="items">Items to convert</param>
		/// <returns>True if converted, false if not converted</returns>
		private bool Perform(System.Collections.Generic.IEnumerable<IItem> items)
		{
			// Empty input returns false early so no work is done for it.
			if (items.IsEmpty())
			{
				return false;
			}

			var converted = false;
			foreach (var item in items)
			{
				if (IsRelevantItem(item))
				{
					var shapes = System.Linq.Enumerable.ToList(item.GetShapes());
					// The first shape is kept; every later one is replaced.
					foreach (var shape in System.Linq.Enumerable.Skip(shapes, 1))
					{
						// Replaced shapes are made visible and active; only a non-null replacement
						// counts as a conversion.
						var newShape = ShapeUtility.ReplaceShape(shape, item.Storage, shape.Type);
						if (newShape != null)
						{
							converted = true;
							newShape.IsVisible = newShape.IsActive = true;
						}
					}
				}
			}

			return converted;
		}
	}
}
