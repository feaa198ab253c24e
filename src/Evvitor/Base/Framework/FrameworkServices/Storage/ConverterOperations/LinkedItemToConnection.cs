#region

using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Linq;

#endregion

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	/// <summary>
	/// Entity operation to connect all items of a given type linked to a diagram with another item having a connection of a given type.
	/// This operation does not remove the existing item-to-diagram links.
	/// </summary>
	public class LinkedItemToConnection : CustomEntityOperationBase
	{
		private readonly string _connectedItem;
		private readonly string _connectionItem;
		private readonly IContext _context;
		private readonly bool _forceRemoveLink;
		private readonly string _linkedItem;

		/// <summary>
		/// Initializes new instance of <see cref="LinkedItemToConnection"/>.
		/// </summary>
		public LinkedItemToConnection(IContext context, SettingsBase settings)
		{
			_context = context;

			if (!settings.TryGetValue("LinkedItem", out var setting))
			{
				throw new ArgumentException("The 'LinkedItem' setting is missing. LinkedItemToConnection");
			}

			_linkedItem = setting.Value;

			if (!settings.TryGetValue("ConnectedItem", out setting))
			{
				throw new ArgumentException("The 'ConnectedItem' setting is missing. LinkedItemToConnection");
			}

			_connectedItem = setting.Value;

			// This setting is optional; when it is absent any connection type may be used.
			_connectionItem = settings.TryGetValue("ConnectionItem", out setting) ? setting.Value : null;

			// Removal is off unless the setting is given.
			_forceRemoveLink = settings.TryGetValue("ForceRemoveLink", out setting) ? setting.ValueToBool() : false;
		}

		/// <summary>
		/// Runs this operation on a given entity.
		/// </summary>
		/// <param name="entity">Valid <see cref="IEntity" /> object. If the object is of the wrong type, the operation will return false.</param>
		/// <param name="options"><see cref="ConverterOptions" /> custom options object.</param>
		/// <returns> Whether the operation was successful.</returns>
		public override bool Run(IEntity entity, ConverterOptions options)
		{
			// Only diagrams carry the item links this operation converts.
			if (!(entity is IDiagram diagram))
			{
				return false;
			}

			var linkedItems = diagram.GetLinkedItems(_linkedItem);

			if (linkedItems.IsEmpty())
			{
				return false;
			}

			var connectedItems = diagram.GetLinkedItems(_connectedItem);

			// Without connected items nothing can be connected, so the diagram is left as it is
			// unless removal is forced.
			if (!_forceRemoveLink && connectedItems.IsEmpty())
			{
				return false;
			}

			// The list is copied first, because linked items are removed from the diagram while it
			// is iterated.
			foreach (var linkedItem in linkedItems.ToList())
			{
				// With the force setting the link is removed even when no connection is made,
				// including when the diagram has no connected items.
				var removeFlag = _forceRemoveLink;

				foreach (var connectedItem in connectedItems)
				{
					// Every connected item tries to connect; one successful connection is enough
					// to remove the link. With no connection item set, any connection type is
					// accepted.
					removeFlag = connectedItem.Connect(linkedItem, out _, out _, out _, out _, t => string.IsNullOrEmpty(_connectionItem) || t.Key == _connectionItem) || removeFlag;
				}

				if (removeFlag)
				{
					diagram.RemoveLinkedItem(linkedItem);
				}
			}

			return true;
		}
	}
}
