/*
 * Recalculates permission redirects for entities whose type defines the
 * ATX_PERMISSION_INHERIT_FROM_PARENT attribute. The single-entity and storage runs both pass their
 * entities to the collection run. The storage run first finds items and diagrams of every item or
 * diagram type that declares that attribute. The collection run keeps the entities able to hold
 * their own permissions, wraps each in a proxy and recalculates redirects for all of them
 * together.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	internal class ResetFilePermissionRedirects : CustomOperationBase
	{
		private const string PERMISSION_INHERIT_ATTRIBUTE_TYPE = "ATX_PERMISSION_INHERIT_FROM_PARENT";

		#region Fields
		private readonly IContext _context;
		#endregion

		#region Constructor

		public ResetFilePermissionRedirects(IContext context, OperationSetting settings)
		{
			_context = context;
		}
		#endregion

		#region Methods

		#region Overriden
		#region Run form CustomEntityOperation
		public override bool Run(IEntity entity, ConverterOptions options)
		{
			// The single entity is wrapped as a one-element sequence for the collection run.
			return Run(entity.YieldThis(), options);
		}
		#endregion

		#region Run from CustomStorageOperation
		public override bool Run(IStorage storage, ConverterOptions options)
		{
			var itemIndexes = _context.Method.ItemTypes.Values
											.Where(it => it.AttributeTypes.ContainsKey(PERMISSION_INHERIT_ATTRIBUTE_TYPE))
											.Select(it => it.Key);

			var diagramIndexes = _context.Method.DiagramTypes.Values
											.Where(dt => dt.AttributeTypes.ContainsKey(PERMISSION_INHERIT_ATTRIBUTE_TYPE))
											.Select(dt => dt.Key);

			return Run(storage.FindEntities<IDiagram, IItem>(typeStringFilter: itemIndexes.Concat(diagramIndexes), permissionType: PermissionType.OpenElement), options);
		}
		#endregion

		#region Run from CustomCollectionOperation
		public override bool Run(IEnumerable<IEntity> entities, ConverterOptions options)
		{
			// ToList makes the proxy list concrete, so the recalculation and the count see the
			// same proxies.
			var proxies = entities
							.Where(e => e.CanHaveOwnPermissions(_context, out _, null))
							.Select(e => ProxyBase.Get(_context, e))
							.ToList();

			proxies.RecalculatePermissionRedirects(null, true, -1);

			// An empty input, or one with no eligible entities, returns false.
			return proxies.Count > 0;
		}
		#endregion

		#endregion
		#endregion
	}
}
