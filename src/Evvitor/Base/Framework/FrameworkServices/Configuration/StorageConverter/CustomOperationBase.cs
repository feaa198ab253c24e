/*
 * Shared base for converter operations. Derived classes implement one Run for a single entity and
 * one for a whole storage, and the list overload chooses between them. A
 * CustomStorageOperationBase instance logs a warning and is then run once on the storage reached
 * through the first entity. Any other operation is run on each entity in turn. The GetMethod and
 * GetRuleSet helpers read the method and rule set from the storage's application layer context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
	/// <summary>Base class for all custom operations</summary>
	public abstract class CustomOperationBase
	{
		/// <summary>
		/// Text pieces for messages built by derived classes; only MESSAGEPART__MISSING is public.
		/// </summary>
		protected const string MESSAGEPART__ATTRIBUTE_TYPE_NOT_IN_THE_INVARIANT_CULTURE = "attribute type is not in invariant culture as it should it be";
		protected const string MESSAGEPART__ATTRIBUTE_TYPE_NOT_PART_OF_THE_METHOD = "attribute type not part of the method";
		protected const string MESSAGEPART__DIAGRAM_PATH = "Diagram path";
		protected const string MESSAGEPART__DIAGRAM_TYPE_PERMITS_SHAPE_TYPE_BY_THE_METHOD = "diagram type permits shape type by the method";
		protected const string MESSAGEPART__ENTITY_NOT_PRESENT = "[entity not present]";
		protected const string MESSAGEPART__ENTITY_TYPE_NOT_PART_OF_THE_METHOD = "entity type not part of the method";
		protected const string MESSAGEPART__ITEM_TYPE_NOT_PART_OF_THE_METHOD = "item type not part of the method";
		public const string MESSAGEPART__MISSING = "[missing]";
		protected const string MESSAGEPART__ROOT_FOLDER_NAME = "Root";
		protected const string MESSAGEPART__SHAPE_CONTAINING_DIAGRAM_NOT_PART_OF_THE_METHOD = "shape containing diagram type not part of the method";
		protected const string MESSAGEPART__SHAPE_NOT_CONTAINED_IN_ANY_DIAGRAM = "shape not contained in any diagram";
		protected const string MESSAGEPART__SHAPE_TYPE_NOT_PART_OF_THE_METHOD = "shape type not part of the method";
		protected const string MESSAGEPART__SHAPE_UNDERLAYING_ITEM_TYPE_NOT_PART_OF_THE_METHOD = "shape underlaying item type not part of the method";
		protected const string MESSAGEPART__SHAPE_WITHOUT_UNDERLAYING_ITEM = "shape without unterlaying item";

		/// <summary>The Id of the converter, interesting only if used in grouping converter</summary>
		public string Id { get; set; }

		/// <summary>running converter on entity</summary>
		public abstract bool Run(IEntity entity, ConverterOptions options);

		/// <summary>running converter on whole database or other storage</summary>
		public abstract bool Run(IStorage storage, ConverterOptions options);

		/// <summary>call either whole Storage run or single entity run depending if the converter is a storage operation or not</summary>
		public virtual bool Run(IEnumerable<IEntity> entities, ConverterOptions options)
		{
			if (this is CustomStorageOperationBase)
			{
				//convert only if there are entities
				if (entities.IsEmpty())
				{
					// An empty list gives false without touching any storage. Otherwise only the
					// first entity is used, and only to reach the storage; the remaining entities
					// are not passed on.
					return false;
				}

				var storage = entities.FirstOrDefault().Storage;

				LoggingUtility.LogWarning(storage.GetEventLog(), 0,
					"Running Converter {Type} on complete Storage.", new object[] { this.ToString() });

				return this.Run(storage, options);
			}
			else
			{
				bool ret = false;
				// Every entity is run, even after one has returned true, and the result is true if
				// any of them did.
				foreach (var entity in entities)
				{
					if (Run(entity, options)) { ret = true; }
				}

				return ret;
			}
		}

		protected IMethod GetMethod(IStorage storage)
		{
			return (storage.GetFromApplicationLayerStorage(als => als.Context.Method));
		}

		protected RuleSet GetRuleSet(IStorage storage)
		{
			return (storage.GetFromApplicationLayerStorage(als => als.Context.RuleSet));
		}
	}
}
