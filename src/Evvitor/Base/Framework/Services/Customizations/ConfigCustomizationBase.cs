using System;
using System.Collections.Generic;
using System.Linq;

using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Services.Customizations
{
    /// <summary>
    ///     Presents a Configuration customization
    /// </summary>
    public abstract class ConfigCustomizationBase : IConfigCustomization
    {
        /// <summary>
        /// List of entityTypes this service depends on. Customizations will be executed like cascades.
        /// </summary>
        public virtual HashSet<string> DependsOn { get; } = new HashSet<string>();

        /// <summary>List of entityTypes this service should be ran on.</summary>
        public abstract string ConfigurationEntityType { get; }

        /// <summary>This method runs an action for all configurations and generates the context for each one.</summary>
        /// <param name="context">Architect context. </param>
        /// <param name="entity">Entity.</param>
        public abstract bool Configure(IContext context, IEntity entity);

        /// <summary>
        ///     Checks if given slaveEntities should be consolidated in the master entity.
        /// </summary>
        /// <param name="context">Architect context.</param>
        /// <param name="master">Master entity (<see cref="ConfigurationEntityType" /> entity).</param>
        public bool CanConsolidate(IContext context, IEntity master)
        {
            // Consolidation stays off unless the feature switch is active. The type check ignores
            // case, and a null master never matches, so subclasses never see a master of another
            // type or a null one.
            if (context.ActivatedFeatures.Contains("ConfigCustomizationConsolidationFeature"))
                if (StringComparer.OrdinalIgnoreCase.Equals(this.ConfigurationEntityType, master?.Type))
                    return this.CanConsolidateInternal(context, master);
            // Returning false here also makes Consolidate skip any merge and report nothing
            // removed.
            return false;
        }

        /// <summary>
        ///     Consolidates the given entities.
        /// </summary>
        /// <param name="context">Architect context.</param>
        /// <param name="master">The master.</param>
        /// <param name="slaves">The slaves.</param>
        /// <param name="removed">List of URIs to remove as a result of the consolidation.</param>
        public bool Consolidate(
            IContext context,
            IEntity master,
            IEnumerable<IEntity> slaves,
            out IEnumerable<string> removed)
        {
            // The feature and type checks run again here, so calling Consolidate without first
            // calling CanConsolidate cannot bypass them.
            if (!this.CanConsolidate(context, master))
            {
                // The out value is an empty sequence rather than null, so callers can enumerate it
                // directly when nothing was consolidated.
                removed = Enumerable.Empty<string>();
                return false;
            }
            // Slaves reach the subclass exactly as given. No filtering, null check or duplicate
            // check is done at this level.
            return this.ConsolidateInternal(context, master, slaves, out removed);
        }

        /// <summary>
        ///     Get configuracion entities sorted.
        /// </summary>
        /// <param name="context">Contexto actual del servicio (deberia contener entidades suplementarias asociadas).</param>
        /// <param name="entities">Entidades a ordenar (deberian ser entorno raiz).</param>
        public virtual IEnumerable<IEntity> GetOrdered(IContext context, IEnumerable<IEntity> entities) => entities;

        /// <summary>
        ///     Checks if given slaveEntities should be consolidated in the master entity.
        /// </summary>
        /// <param name="context">Architect context.</param>
        /// <param name="master">Master entity (<see cref="ConfigurationEntityType" /> entity).</param>
        protected virtual bool CanConsolidateInternal(IContext context, IEntity master) => false;

        /// <summary>
        ///     Merge relevant information of all others entities into the architect configuration
        /// </summary>
        /// <param name="context">Architect context.</param>
        /// <param name="master">Master entity (<see cref="ConfigurationEntityType" /> entity).</param>
        /// <param name="slaves">Slave entities to consolidate.</param>
        /// <param name="removed">List of URIs to remove as a result of the consolidation</param>
        protected virtual bool ConsolidateInternal(IContext context, IEntity master, IEnumerable<IEntity> slaves, out IEnumerable<string> removed)
        {
            // The base default sets removed to null, unlike the empty sequence returned when the
            // checks fail. This path is reached only when an override of CanConsolidateInternal
            // returns true without ConsolidateInternal also being overridden.
            removed = null;

            // Returning false means nothing was merged. Subclasses that enable consolidation
            // override both internal methods.
            return false;
        }
    }
}
