/*
 * Offers every entity type of the current method as a selectable value: first the item types, then
 * the diagram types, then the file types. Both FilterSelection and CompleteSelection ignore the
 * base values passed in. They build their result from GetEntityTypes, which reads the method from
 * the context service each time it is enumerated.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices;

/// <summary>
/// Class EntityTypeSelectionFilter.
/// Implements the <see cref="Evvitor.Base.Framework.Method.IAttributeSelectionFilter" />
/// </summary>
/// <seealso cref="Evvitor.Base.Framework.Method.IAttributeSelectionFilter" />
public class EntityTypeSelectionFilter : IAttributeSelectionFilter
{
    /// <summary>
    /// Resolved once in the constructor through the service locator; if it is null, every selection
    /// is empty.
    /// </summary>
    private readonly IContextService _contextService;

    /// <summary>
    /// Initializes a new instance of the <see cref="EntityTypeSelectionFilter" /> class.
    /// </summary>
    public EntityTypeSelectionFilter()
    {
        _contextService = ServiceLocator.Current.GetService<IContextService>();
    }

    /// <summary>Gets a value indicating whether this instance is nullable.</summary>
    /// <value><c>true</c> if this instance is nullable; otherwise, <c>false</c>.</value>
    public bool IsNullable => true;

    /// <summary>Completes the selection.</summary>
    /// <param name="entityType">Type of the entity.</param>
    /// <param name="entity">The entity.</param>
    /// <param name="type">The type.</param>
    /// <param name="baseDictionary">The base dictionary.</param>
    /// <returns>ReadOnlyDictionary&lt;System.String, ISelectableValue&gt;.</returns>
    public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType,
        IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary) =>
        GetEntityTypes().ToDictionary(s => s.Name).AsReadOnly();

    /// <summary>Filters the selection.</summary>
    /// <param name="entity">The entity.</param>
    /// <param name="type">The type.</param>
    /// <param name="baseSelection">The base selection.</param>
    /// <returns>IEnumerable&lt;ISelectableValue&gt;.</returns>
    public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type,
        IEnumerable<ISelectableValue> baseSelection) => GetEntityTypes();

    /// <summary>
    /// An iterator, so the context is read when the result is enumerated, not when the method is
    /// called. Without a current method it yields nothing, and each of the three collections is
    /// skipped when null. CompleteSelection keys its dictionary by Name with the default comparer,
    /// so a name shared by two types, such as an item type and a file type, makes ToDictionary
    /// throw.
    /// </summary>
    private IEnumerable<ISelectableValue> GetEntityTypes()
    {
        var method = _contextService?.Current?.Method;
        if (method != null)
        {
            if (method.ItemTypes != null)
            {
                foreach (var itemType in method.ItemTypes.Values.CheckNull())
                {
                    yield return new EntityTypeSelectableValue(method, itemType);
                }
            }

            if (method.DiagramTypes != null)
            {
                foreach (var diagramType in method.DiagramTypes.Values.CheckNull())
                {
                    yield return new EntityTypeSelectableValue(method, diagramType);
                }
            }

            if (method.FileTypes != null)
            {
                foreach (var fileType in method.FileTypes.Values.CheckNull())
                {
                    yield return new EntityTypeSelectableValue(method, fileType);
                }
            }
        }
    }

    /// <summary>
    /// Exposes an entity type as a choice; Key and Name are both the type's name, and
    /// RequiredLicense and TextKey come from the type.
    /// </summary>
    private class EntityTypeSelectableValue : ISelectableValue
    {
        private readonly IEntityType _entityType;
        private readonly IMethod _method;

        public EntityTypeSelectableValue(IMethod method, IEntityType entityType)
        {
            _entityType = entityType;
            _method = method;
        }

        public string Key => Name;
        public string Name => _entityType.Name;

        public string RequiredLicense => _entityType.RequiredLicense;

        public int SortOrder => 0;

        public IAttributeSymbol Symbol => null;

        public string TextKey => _entityType.TextKey;

        /// <summary>
        /// Equality compares names with the method's MethodEntryComparer rather than the default
        /// string comparer used for the dictionary in CompleteSelection; null and values of any
        /// other class are unequal.
        /// </summary>
        public bool Equals(ISelectableValue other) =>
            other != null && other is EntityTypeSelectableValue &&
            _method.MethodEntryComparer.Equals(Name, other.Name);
    }
}
