using System.Collections.Generic;

using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Services.Customizations
{
    /// <summary>
    /// A customization applies settings from entities whose type matches ConfigurationEntityType.
    /// DependsOn lets a runner order customizations so those they depend on go first. Merging
    /// secondary entities into a master is optional and goes through CanConsolidate and then
    /// Consolidate. When Consolidate returns false, callers should not rely on the removed list
    /// holding anything.
    /// </summary>
    public interface IConfigCustomization
    {
        /// <summary>
        ///     List of entityTypes this service depends on. Customizations will be executed like cascades.
        /// </summary>
        HashSet<string> DependsOn { get; }

        /// <summary>
        /// List of entityTypes this service should be run on.
        /// </summary>
        string ConfigurationEntityType { get; }

        /// <summary>
        /// Runs customization code pased on the given entity. Usually this customization is also dependend
        /// on the settings of such an entity.
        /// </summary>
        /// <param name="context">Architect context</param>
        /// <param name="entity">Configuration entity</param>
        bool Configure(IContext context, IEntity entity);

        /// <summary>
        ///     Checks if given slaveEntities should be consolidated in the master entity.
        /// </summary>
        /// <param name="context">Architect context.</param>
        /// <param name="master">Master entity (ConfigurationEntityType entity).</param>
        bool CanConsolidate(IContext context, IEntity master);

        /// <summary>
        ///     Merge relevant information of all other entities into the master
        /// </summary>
        /// <param name="context">Architect context.</param>
        /// <param name="master">Master entity (ConfigurationEntityType entity).</param>
        /// <param name="slaves">Slave entities to consolidate.</param>
        /// <param name="removed">List of URIs to remove as a result of the consolidation</param>
        bool Consolidate(IContext context, IEntity master, IEnumerable<IEntity> slaves, out IEnumerable<string> removed);

        /// <summary>
        ///     Get configuracion customizations sorted using dependency ordering.
        /// </summary>
        /// <param name="context">Contexto actual del servicio (deberia contener entidades suplementarias asociadas).</param>
        /// <param name="entities">Entidades a ordenar (deberian ser entorno raiz).</param>
        IEnumerable<IEntity> GetOrdered (IContext context, IEnumerable<IEntity> entities);
    }
}
