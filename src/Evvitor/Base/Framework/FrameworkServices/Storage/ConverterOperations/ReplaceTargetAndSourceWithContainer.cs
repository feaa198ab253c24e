/*
 * Converter operation that moves a connection item's ends onto element containers: each source and
 * target item whose element container, per the release behaviour, is a different item is swapped
 * for that container. Settings can exclude the predecessor side or the successor side.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    using System.Linq;
    using Evvitor.Base.Framework.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
    using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;

    internal class ReplaceTargetAndSourceWithContainer : CustomEntityOperationBase
    {
        private readonly bool _excludePredecessors;

        private readonly bool _excludeSuccessors;

        private readonly OperationSetting _settings;

        /// <summary>
        /// A null settings object leaves both exclusion flags false, so both ends are processed.
        /// </summary>
        public ReplaceTargetAndSourceWithContainer(OperationSetting settings)
        {
            this._settings = settings;
            if (this._settings != null)
            {
                this._excludePredecessors = this._settings.TryGetValue("ExcludePredecessors", out var value)
                                            && value.GetValue<bool>();
                this._excludeSuccessors = this._settings.TryGetValue("ExcludeSuccessors", out value) && value.GetValue<bool>();
            }
        }

        /// <summary>
        /// Returns false for anything but a connection item, or when there is no release behaviour;
        /// otherwise returns true even if no end changed.
        /// </summary>
        public override bool Run(IEntity entity, ConverterOptions options)
        {
            if (!(entity is IItem item) || item.Kind != ItemKind.CXN)
            {
                return false;
            }

            var releaseBehaviour = entity.Storage.GetFromApplicationLayerStorage(als => als.Context.Behaviours)?.ReleaseBehaviour;
            if (releaseBehaviour == null)
            {
                return false;
            }

            if (!this._excludePredecessors)
            {
                // ToList takes a snapshot because the loop removes and adds source items while
                // iterating.
                foreach (var itemConnection in item.GetSourceItems().ToList())
                {
                    var elementContainerParent = releaseBehaviour.GetElementContainer(itemConnection);
                    // Items that are their own container, or that have none, stay linked as they
                    // are.
                    if (elementContainerParent != null && !elementContainerParent.Equals(itemConnection))
                    {
                        item.RemoveSourceItem(itemConnection);
                        item.AddSourceItem(elementContainerParent);
                    }
                }
            }

            if (!this._excludeSuccessors)
            {
                // Snapshot for the same reason as with the sources.
                foreach (var itemConnection in item.GetTargetItems().ToList())
                {
                    var elementContainerChild = releaseBehaviour.GetElementContainer(itemConnection);
                    if (elementContainerChild != null && !elementContainerChild.Equals(itemConnection))
                    {
                        item.RemoveTargetItem(itemConnection);
                        item.AddTargetItem(elementContainerChild);
                    }
                }
            }

            return true;
        }
    }
}
