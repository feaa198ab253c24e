/*
 * Describes one swim lane by the set of entities it stands for. A lane with no entities and no
 * supplemental flag is the default lane, whose name is empty. Otherwise Name joins the entities'
 * naming-attribute values, read through the method taken from the first entity's storage.
 * RepresentativeFor decides whether a given group of entities belongs to this lane by set
 * comparison. CreateAttributeDisplays puts the name on a lane shape.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Evvitor.Base.Rendering.LayoutConfigProviders
{
    internal class SwimLaneInfo : ILaneInfo
    {
        #region Constructors

        public SwimLaneInfo(List<IEntity> entities)
        {
            // With a null list the constructor returns early, so Entities keeps its empty initial
            // list rather than becoming null.
            if (entities == null)
                return;

            Entities = entities;
        }

        /// <summary>
        /// Chains to the list constructor with null, so a supplemental lane starts with no
        /// entities.
        /// </summary>
        public SwimLaneInfo(Boolean isSupplementalLane) :
                    this(default(List<IEntity>))
        {
            IsSupplementalLane = isSupplementalLane;
        }
        #endregion

        #region Properties

        public IEnumerable<IEntity> Entities { get; set; } = new List<IEntity>();

        #region ILaneInfo Members

        /// <summary>
        /// A supplemental lane is never the default even when empty; a null Entities, set through
        /// the public setter, also counts as empty.
        /// </summary>
        public bool IsDefault => (Entities is null || !Entities.IsNotEmpty()) && !IsSupplementalLane;

        public bool IsSupplementalLane { get; private set; } = false;

        public string Name
        {
            get
            {
                StringBuilder builder = new StringBuilder();

                // The default lane is unnamed; an empty supplemental lane also yields an empty
                // name, since the loop runs zero times.
                if (IsDefault)
                    return builder.ToString();

                return GetEntitiesNames(ref builder);
            }
        }
        #endregion
        #endregion

        #region Methods

        #region ILaneInfo Members

        /// <summary>
        /// Adds a transient AT_NAME display centered at the north port, shown as text.
        /// </summary>
        public void CreateAttributeDisplays(IShape shape)
        {
            IAttributeDisplay nameDisplay =
                            shape.Storage.CreateTransientAttributeDisplay(shape, "AT_NAME");

            nameDisplay.DisplayFlags = AttributeDisplayFlags.ValueAsText;
            nameDisplay.Alignment = AttributeDisplayAlignment.Center;
            nameDisplay.Port = AttributeDisplayPort.North;

            // The display is sized to the whole lane shape only when it supports the extended
            // interface.
            if (nameDisplay is IAttributeDisplay2 nameDisplayExtension)
                nameDisplayExtension.Size = new SizeF(shape.Size.Width, shape.Size.Height);
        }

        /// <summary>
        /// True when the distinct input entities and this lane's entities are the same set, in any
        /// order. For example, a lane {A, B} matches [B, A, A] (deduplicated to two, both found)
        /// but not [A]. A null input matches only a lane with no entities.
        /// </summary>
        public bool RepresentativeFor(IEnumerable<IEntity> entities)
        {
            if (entities is null)
                return !Entities.Any();

            List<IEntity> searchEntities = new List<IEntity>();

            // Duplicates are removed with Contains, so equality is the entities' own Equals.
            foreach (IEntity entity in entities)
            {
                if (!searchEntities.Contains(entity))
                    searchEntities.Add(entity);
            }

            // Different counts rule out a match before any membership checks are made.
            if (Entities.Count() != searchEntities.Count)
                return false;

            foreach (IEntity entity in searchEntities)
            {
                if (!Entities.Contains(entity))
                    return false;
            }

            return true;
        }
        #endregion

        /// <summary>
        /// Builds a comma-separated list of entity names into the given builder, skipping entities
        /// whose name is blank.
        /// </summary>
        private String GetEntitiesNames(ref StringBuilder result)
        {
            CultureInfo cultureInfo = ExternalServices.GetDataCulture();

            IMethod method = null;

            for (Int32 i = 0, count = Entities.Count(); i < count; ++i)
            {
                IEntity item = Entities.ElementAt(i);
                // The method is looked up only once, from the first entity's storage, and reused
                // for all later entities.
                if (method is null)
                    method = item.Storage.GetFromApplicationLayerStorage(als => als.Context.Method);

                String itemName = GetEntityName(item, cultureInfo, method);

                if (!String.IsNullOrWhiteSpace(itemName))
                {
                    result.Append(itemName);

                    // ", " follows a name unless it is at the last index; for example, entities
                    // named "Sales" and "IT" give "Sales, IT".
                    if (i < count - 1)
                        result.Append(", ");
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// The name is the value of the naming attribute of the entity's item type, in the data
        /// culture.
        /// </summary>
        private String GetEntityName(IEntity entity, CultureInfo cultureInfo, IMethod method)
        {
            // Gives an empty name when there is no method, the entity type is unknown, or the type
            // has no naming attribute.
            if (method is null)
                return string.Empty;

            if (method.ItemTypes.TryGetValue(entity.Type, out IItemType itemType))
            {
                Tuple<AttributeTypeRef, IAttributeType> namingAttribute = MethodHelper.GetNamingAttribute(itemType);
                if (namingAttribute != null)
                    return entity.GetAttributeValue<string>(namingAttribute.Item2.Name, cultureInfo);
            }
            return string.Empty;
        }
        #endregion

    }
}
