/*
 * Links each converted entity to the entities reached through a related context by appending their
 * origin keys to a configured relation attribute, and by default removes those relations
 * afterwards. The derived class supplies a connected-items context whose shape location comes from
 * its settings. The abstract base reads all other settings once, in its constructor. On the first
 * entity run the base builds and caches the related context. For every entity it then resolves a
 * context, a privileged token and a proxy, queries the relations, merges the keys and optionally
 * removes the relations, while the storage run selects entities by the configured types and passes
 * them to the inherited Run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using TypeRef = Evvitor.Base.Framework.Configuration.TypeRef;
using ConnectedItemsContext = Evvitor.Base.Framework.FrameworkServices.Configuration.ConnectedItemsContext;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class ConnectedItemsToAttribute : RelatedContextBaseToAttributeBase
    {
        private readonly ConnectedItemsContext.ShapeLocation _location;

        public ConnectedItemsToAttribute(IContext context, OperationSetting settings)
            : base(context, settings)
        {
            // The Location setting is optional; without it the connected items are searched with
            // the Global location.
            _location = settings.TryGetValue("Location", out var keyValueSetting)
                ? keyValueSetting.GetValue<ConnectedItemsContext.ShapeLocation>()
                : ConnectedItemsContext.ShapeLocation.Global;
        }

        protected override RelatedContextBase GetRelatedContextBase()
        {
            return new ConnectedItemsContext { Location = _location };
        }
    }

    public abstract class RelatedContextBaseToAttributeBase : Configuration.StorageConverter.CustomOperationBase
    {
        protected readonly IContext _context;
        private readonly Direction _direction;
        private readonly bool _mapToContainer;
        protected readonly IEnumerable<string> _relationFilterKeys;
        private readonly IEnumerable<string> _relatedFilterKeys;
        protected IEnumerable<string> _entityTypes;
        protected string _relationAttribute;
        private readonly bool _removeRelatedEntities;
        /// <summary>
        /// Built lazily on the first entity run and then reused, so its filters are added only once
        /// per operation instance.
        /// </summary>
        private RelatedContextBase _relatedContext;

        protected abstract RelatedContextBase GetRelatedContextBase();

        protected RelatedContextBaseToAttributeBase(IContext context, OperationSetting settings)
        {
            _context = context;

            _direction = settings.TryGetValue("Direction", out var keyValueSetting)
                ? keyValueSetting.GetValue<Direction>()
                : Method.Direction.Target;

            _mapToContainer = settings.TryGetValue("MapToContainer", out keyValueSetting) &&
                              keyValueSetting.ValueToBool();

            _relatedFilterKeys = settings.TryGetValue("RelatedFilters", out keyValueSetting)
                ? keyValueSetting.SplitValueToHashSet()
                : Enumerable.Empty<string>();

            _relationFilterKeys = settings.TryGetValue("RelationFilters", out keyValueSetting)
                ? keyValueSetting.SplitValueToHashSet()
                : Enumerable.Empty<string>();

            // RelationAttribute is the only mandatory setting; a missing value throws
            // ArgumentException when the operation is created, before any entity is touched.
            _relationAttribute = settings.TryGetValue("RelationAttribute", out keyValueSetting)
                ? keyValueSetting.Value
                : throw new ArgumentException($"{nameof(ConnectedItemsToAttribute)}: The {"RelationAttribute"} setting is mandatory!");

            _entityTypes = settings.TryGetValue("EntityTypes", out keyValueSetting)
                ? keyValueSetting.SplitValueToHashSet()
                : Enumerable.Empty<string>();

            // Removal is on by default: it is off only when the setting is present and evaluates
            // to false.
            _removeRelatedEntities = !settings.TryGetValue("RemoveRelatedEntities", out keyValueSetting) ||
                                     keyValueSetting.ValueToBool();
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            // The null check keeps the filter lists from growing on every call, since filters are
            // appended to them rather than replacing them.
            if (_relatedContext == null)
            {
                _relatedContext = GetRelatedContextBase();
                _relatedContext.Direction = _direction;
                // The context's editability flag follows the removal setting.
                _relatedContext.IsAlwaysEditable = _removeRelatedEntities;

                foreach (var relatedFilterKey in _relatedFilterKeys)
                {
                    _relatedContext.OrderedRelatedFilters.Add(new RelatedFilter { AccessMode = FilterAccessMode.ReadWrite, Key = relatedFilterKey });
                }

                foreach (var relationFilterKey in _relationFilterKeys)
                {
                    _relatedContext.OrderedRelationFilters.Add(new TypeRef { Key = relationFilterKey });
                }
            }

            // An entity held by an application-layer storage is processed with that storage's
            // context; otherwise the context given to the constructor is used.
            var context = (entity?.Storage as ApplicationLayerStorage)?.Context ?? _context;
            var facet = context.Rules.DetermineFacetByEntityType(entity?.Type);
            var token = ContextToken.CreatePrivilegedMasterContextToken(context, facet.Type.Name, "Detail");

            var contextProxy = ProxyBase.Get(context, entity, entity as IShape);
            var relations = _relatedContext.Get(token, contextProxy);
            // Snapshot of the relations as found, taken before any container mapping, so the
            // removal below acts on these relations and not on the mapped containers.
            var relationsList = relations.ToList();

            if (_mapToContainer)
            {
                // Each relation is replaced by a proxy for the element container of its primary
                // entity, or for the entity itself when it has no container; Distinct then drops
                // repeated proxies, so two items in one container give one key when their proxies
                // compare equal.
                relations = relations
                    .Select(p =>
                    {
                        var headEntity = context.Behaviours.ReleaseBehaviour.GetElementContainer(p.PrimaryEntity);

                        return ProxyBase.Get(context, headEntity ?? p.PrimaryEntity);
                    })
                    .Distinct();
            }

            // Existing keys are kept and new ones appended without repeats: stored A,B plus
            // related B,C gives A,B,C, so running the operation again does not duplicate keys.
            var keys = RelatedEntitiesContext.GetOriginKeys(contextProxy.PrimaryEntity, _relationAttribute, null)
                .Concat(relations.Select(r => r.OriginKey))
                .Distinct();
            
            RelatedEntitiesContext.SetOriginKeys(contextProxy.PrimaryEntity, _relationAttribute, keys, null);

            if (_removeRelatedEntities)
            {
                relationsList.ForEach(p => _relatedContext.Remove(token, contextProxy, p));
            }

            return true;
        }

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            // Entities are looked up by the configured types and then filtered again, dropping
            // null entries and any whose type is not in the list.
            var entities = storage.FindEntities(_entityTypes, filter: null, LastVersionStrategy.DetectFromRole, PermissionType.None)
                .Where(e => e?.Type?.In(_entityTypes) ?? false);

            return base.Run(entities, options);
        }
    }
}
