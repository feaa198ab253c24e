using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	/// <summary>
	/// Moves context from one role to another.
	/// </summary>
	public class MoveRelatedEntitiesContext : CustomOperationBase
	{
		private readonly IContext _context;
		private readonly string _sourceAttributeType;
		private readonly string _targetAttributeType;
		private readonly HashSet<string> _entityTypes;

		/// <summary>
		/// Initializes a new instance of the <see cref="MoveRelatedEntitiesContext" /> class.
		/// Operation class for moving RelatedEntitiesContext from one role to another.
		/// </summary>
		/// <param name="context">The method context</param>
		/// <param name="settings">The given settings from the parameter file - these can be used as references for code</param>
		public MoveRelatedEntitiesContext(IContext context, OperationSetting settings)
		{
			_context = context;
			if (settings != null)
			{
				_sourceAttributeType = settings.TryGetValue("SourceAttributeType", out var kvSetting) ? kvSetting.Value : null;
				_targetAttributeType = settings.TryGetValue("TargetAttributeType", out kvSetting) ? kvSetting.Value : null;
				_entityTypes = settings.TryGetValue("EntityTypes", out kvSetting) ? kvSetting.SplitValueToHashSet() : null;
			}
		}

		/// <summary>
		/// Entry point for storage wide operations
		/// </summary>
		/// <param name="storage">The storage to be cleansed</param>
		/// <param name="options">The converter options of the convert call</param>
		public override bool Run(IStorage storage, ConverterOptions options)
		{
			var list = storage.UseFindArgs()
				.WithTypeStrings(_entityTypes)
				.WithPermissionType(PermissionType.None) // to allow the conversion for other users
				.Filter(new ViewAttributeFilter(_sourceAttributeType, string.Empty, ViewAttributeFilter.ViewAttributeFilterOperator.Contains))
				.Execute();

			foreach (var entity in list)
			{
				MoveRelatedEntitiesFromSourceToTarget(entity);
			}

			// Always reports a change in storage-wide mode, even when the list is empty.
			return true;
		}

		/// <summary>
		/// Method Converter operation on entity level
		/// </summary>
		/// <param name="entity">Given entity to convert</param>
		/// <param name="options">The converter options of the convert call</param>
		public override bool Run(IEntity entity, ConverterOptions options)
		{
			MoveRelatedEntitiesFromSourceToTarget(entity);

			return true;
		}

		private void MoveRelatedEntitiesFromSourceToTarget(IEntity entity)
		{
			IEntity targetEntity;
			// Proxies are unwrapped so attributes are read and written on the origin entity.
			if (entity is EntityProxy proxy)
			{
				targetEntity = proxy.OriginEntity;
			}
			else
			{
				targetEntity = entity;
			}

			var sourceAttribute = targetEntity.GetAttribute(_sourceAttributeType, CultureInfo.InvariantCulture);
			var targetAttribute = targetEntity.GetAttribute(_targetAttributeType, CultureInfo.InvariantCulture);

			var sourceValues = RelatedEntitiesContext.GetOriginKeys(sourceAttribute?.Value?.ChangeType(typeof(string)) as string);
			var targetValues = RelatedEntitiesContext.GetOriginKeys(targetAttribute?.Value?.ChangeType(typeof(string)) as string);

			// Union merges both key sets and drops duplicates, so running the move again adds no
			// repeated keys.
			targetEntity.SetOriginKeys(_targetAttributeType, sourceValues.Union(targetValues), null);
			if (sourceAttribute != null)
			{
				// The source attribute is removed only after the merged keys are written to the
				// target.
				targetEntity.Storage.Delete(sourceAttribute.PrimaryKey);
			}
		}
	}
}
