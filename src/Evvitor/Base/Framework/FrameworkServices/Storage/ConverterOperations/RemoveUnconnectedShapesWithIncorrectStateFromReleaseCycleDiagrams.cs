/*
 * Removes loose shapes from release-cycle state diagrams when the shape's item has an AT_ID that
 * differs from the state of the entity the diagram's origin key points to. A diagram is left alone
 * when its key is blank or unresolved, or when its entity has no release-cycle element type.
 * Candidates from all diagrams go into one list. Their count is logged and all of them are deleted
 * in a single call, and the run returns true once it passes its precondition check.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.SqlClient;
using System.Globalization;
using Evvitor;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.BusinessObjects;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	public class RemoveUnconnectedShapesWithIncorrectStateFromReleaseCycleDiagrams : CustomStorageOperationBase
	{

		#region Variables


		private readonly IMethod _method;
		private readonly ReleaseCycleBehaviourBase _releaseBehaviour;

		#endregion

		#region CONSTRUCTOR

		public RemoveUnconnectedShapesWithIncorrectStateFromReleaseCycleDiagrams(IContext context, OperationSetting setting)
		{
			_method = context.Method;
			_releaseBehaviour = context.Behaviours.ReleaseBehaviour;
		}
		#endregion

		#region Overriden

		/// <summary>
		/// Entry method called from task working on a IStorage
		/// </summary>
		public override bool Run(IStorage storage, ConverterOptions options)
		{
			if (storage == null || _method == null || _releaseBehaviour == null)
				return false;

			// The Where repeats the type filter on the diagrams that come back.
			IEnumerable<IDiagram> releaseCycleDiagrams = storage.FindEntities<IDiagram>(null, "MTX_RELEASE_CYCLE_STATE".YieldThis(), permissionType: PermissionType.None).Where(e => e.Type.In("MTX_RELEASE_CYCLE_STATE".YieldThis()));



			List<IEntity> entitiesToDelete = new List<IEntity>();
			foreach (IDiagram releaseCycleDiagram in releaseCycleDiagrams)
			{
				string originalKey = releaseCycleDiagram.GetAttributeValue<string>("application/x-attribute.originkey", CultureInfo.InvariantCulture);

				if (!string.IsNullOrWhiteSpace(originalKey))
				{
					IEntity referencedEntity = storage.LoadByOriginKey<IEntity>(originalKey);
					if (referencedEntity != null)
					{
						ReleaseCycleElementType releaseCycleElementType = _releaseBehaviour.GetReleaseCycleElementType(referencedEntity);
						if (releaseCycleElementType != null)
						{
							string referencedState = referencedEntity.GetAttributeValue<string>(releaseCycleElementType.StateAttribute, CultureInfo.InvariantCulture);
							// A shape counts as unconnected when it has neither source shapes nor
							// target shapes.
							IEnumerable<IShape> unconnectedShapes = releaseCycleDiagram.GetShapes().Where(s => s.GetSourceShapes().IsEmpty() && s.GetTargetShapes().IsEmpty());

							foreach (IShape unconnectedShape in unconnectedShapes)
							{
								// A shape without an item is removed whatever the state.
								if (unconnectedShape.Item == null)
								{
									entitiesToDelete.Add(unconnectedShape);
								}
								else
								{
									string shapeState = unconnectedShape.Item.GetAttributeValue<string>("AT_ID", CultureInfo.InvariantCulture);

									// This is a plain string comparison. A state of A against an
									// AT_ID of B removes the shape, while two missing values
									// compare equal and keep it.
									if (referencedState != shapeState)
									{
										entitiesToDelete.Add(unconnectedShape);
										// The item is removed too only when One() holds for its
										// shapes and it has no target or source items, so an item
										// still related elsewhere stays.
										if (unconnectedShape.Item.GetShapes().One() && unconnectedShape.Item.GetTargetItems().IsEmpty() && unconnectedShape.Item.GetSourceItems().IsEmpty())
										{
											entitiesToDelete.Add(unconnectedShape.Item);
										}
									}
								}
							}
						}
					}
				}

			}

			storage.GetEventLog().LogInformation(0, "*** CUSTOMOPERATION *** {1} *** DELETION ATTEMPT COUNT: {0}", entitiesToDelete.Count, nameof(RemoveUnconnectedShapesWithIncorrectStateFromReleaseCycleDiagrams));
			// Deleting after the scan means storage stays unchanged while the diagrams are still
			// being read.
			storage.Delete(entitiesToDelete);

			return true;
		}
		#endregion
	}
}
