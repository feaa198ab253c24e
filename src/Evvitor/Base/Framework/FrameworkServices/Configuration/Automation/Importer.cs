/*
 * Describes automation plugins read from XML. An exporter carries a selection of entities, an
 * importer carries a converter, and both share the settings and facet attributes of the abstract
 * plugin base. Selection.Expand walks its select items in document order against a storage. It
 * collects entities by origin key, through the special root-folder and root-item lookups, or by
 * running a deserialized entity filter over a broad storage query. The plugin base keeps its
 * settings in an ordered list that the XML serializer fills, builds a by-name view from that list,
 * and turns its facet names into a rules context token.
 */
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.Method;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Automation
{
    #region Exporter

    public class Exporter : Plugin
    {
        [XmlElement]
        public Selection Selection { get; set; }
    }

    public class Selection
    {
        /// <summary>
        /// Results keep the order of Items, and nothing removes duplicates, so an entity reached by
        /// two select items appears twice. An unknown Mode value, or a Special item whose text is
        /// neither RootFolders nor RootItems, adds nothing.
        /// </summary>
        public List<IEntity> Expand(IStorage storage)
        {
            if (storage == null) throw new Exceptions.ParameterException(nameof(storage), nameof(Expand));

            var result = new List<IEntity>();

            foreach (var item in Items)
            {
                switch (item.SelectionMode)
                {
                    case "ByOriginKey":
                        {
                            // The select text is used as the origin key. A key that resolves to no
                            // primary key, or whose loaded object is not an IEntity, is skipped
                            // without error.
                            var primaryKey = storage.GetPrimaryKeyByOriginKey(item.Content);
                            if (primaryKey != null)
                            {
                                if (primaryKey.Load() is IEntity entity)
                                {
                                    result.Add(entity);
                                }
                            }
                            break;
                        }
                    case "Special":
                        switch (item.Content)
                        {
                            case "RootFolders":
                                // Null folders returned by the storage are dropped.
                                foreach (var folder in storage.GetRootFolders())
                                {
                                    if (folder != null) result.Add(folder);
                                }
                                break;
                            case "RootItems":
                                var itemQuery = new AllItemsSearchArgs();
                                // Root items are all items without a parent (the query may also
                                // give other entities, which are left out). When the query fails
                                // or returns null results, nothing is added.
                                if (storage.Execute(itemQuery) && itemQuery.SearchResult != null)
                                {
                                    foreach (var rootItem in itemQuery.SearchResult.OfType<IItem>())
                                    {
                                        if (rootItem.Parent == null) result.Add(rootItem);
                                    }
                                }
                                break;
                        }
                        break;

                    case "Filter":
                        // The select text must hold a serialized EntityFilterProvider, and a new
                        // serializer is built for each Filter item. Text that is not valid XML
                        // makes Deserialize throw, which ends the whole expansion.
                        var serializer = new System.Xml.Serialization.XmlSerializer(typeof(FrameworkServices.Utilities.EntityFilterProvider));
                        var xmlFilterProvider = (FrameworkServices.Utilities.EntityFilterProvider)serializer.Deserialize(new System.IO.StringReader(item.Content.ToString()));
                        var searchArg = new AllItemDiagrammShapeSearchArgs();

                        if (storage.Execute(searchArg) && searchArg.SearchResult != null)
                        {
                            foreach (var obj in searchArg.SearchResult)
                            {
                                // Every item, diagram and shape returned by the query is tested
                                // against the filter, and only matches are kept.
                                if (xmlFilterProvider.IsMatch(obj))
                                    result.Add(obj);
                            }
                        }
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// Each Select child element becomes one SelectionItem. The property has no setter, so the
        /// serializer adds to this list instead of replacing it.
        /// </summary>
        [XmlElement("Select", typeof(SelectionItem))]
        public List<SelectionItem> Items { get; } = new List<SelectionItem>();

        /// <summary>
        /// One Select element. Its Mode attribute picks the branch in Expand, and its text is that
        /// branch's argument: an origin key, a special name or filter XML.
        /// </summary>
        public class SelectionItem
        {
            [XmlText]
            public string Content { get; set; }
            [XmlAttribute("Mode")]
            public string SelectionMode { get; set; }
        }

        /// <summary>
        /// Query over IItem, IDiagram and IShape entities limited to the listed item kinds, used by
        /// the Filter mode.
        /// </summary>
        private class AllItemDiagrammShapeSearchArgs : FrameworkServices.Storage.EntityQuery
        {
            public AllItemDiagrammShapeSearchArgs() : base(FrameworkServices.Utilities.StorageUtility.Yield(typeof(IItem), typeof(IDiagram), typeof(IShape)), FrameworkServices.Utilities.StorageUtility.Yield(ItemKind.OBJ, ItemKind.ElementContainer, ItemKind.VersionContainer, ItemKind.CXN)) { }
        }

        private class AllItemsSearchArgs : FrameworkServices.Storage.EntityQuery
        {
            /// <summary>
            /// Query over IItem entities with the same item kinds, used by the RootItems lookup.
            /// </summary>
            public AllItemsSearchArgs() : base(FrameworkServices.Utilities.StorageUtility.YieldThis(typeof(IItem)), FrameworkServices.Utilities.StorageUtility.Yield(ItemKind.OBJ, ItemKind.ElementContainer, ItemKind.VersionContainer, ItemKind.CXN)) { }
        }
    }

    #endregion

    #region Importer

    /// <summary>
    /// Plugin whose Converter element is read from XML alongside the shared plugin attributes and
    /// settings.
    /// </summary>
    public class Importer : Plugin
    {
        [XmlElement]
        public Converter Converter { get; set; }
    }

    #endregion


    #region Plugin

    public abstract class Plugin
    {
        /// <summary>
        /// Serialized as a Settings element holding Setting children. This is the list the XML
        /// serializer fills.
        /// </summary>
        [XmlArray("Settings")]
        [XmlArrayItem("Setting")]
        public Evvitor.Base.Framework.Utilities.SyncableLinkedList<KeyValuePluginSetting> OrderedSettings { get; } = new Evvitor.Base.Framework.Utilities.SyncableLinkedList<KeyValuePluginSetting>();

        public Plugin()
        {
            // SettingsByName is built from OrderedSettings and grouped by setting name, so two
            // settings sharing a name both appear under that key.
            SettingsByName = OrderedSettings.CreateGroupedDictionary(s => s.Name);
        }

        [XmlAttribute("Configuration")]
        public string Configuration { get; set; }

        [XmlAttribute("FacetName")]
        public string FacetName { get; set; }

        [XmlAttribute("FacetViewName")]
        public string FacetViewName { get; set; }

        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlAttribute("RunAsViewer")]
        public bool RunAsViewer { get; set; }

        /// <summary>
        /// Array view for code, not XML. Reading it copies the list, and setting it clears the list
        /// and then adds the new settings in the given order.
        /// </summary>
        [XmlIgnore]
        public KeyValuePluginSetting[] Settings
        {
            get
            { return OrderedSettings.ToArray(); }
            set
            {
                OrderedSettings.Clear();
                foreach (var setting in value)
                {
                    OrderedSettings.Add(setting);
                }
            }
        }

        [XmlIgnore]
        public System.Collections.ObjectModel.ReadOnlyDictionary<string, IEnumerable<KeyValuePluginSetting>> SettingsByName { get; private set; }

        public Rules.ContextToken GetContextToken(Evvitor.Base.Framework.Services.ContextService.IContext context)
        {
            // No token is made without both a facet name and a facet view name, and null is also
            // returned when no context service is registered.
            if (string.IsNullOrEmpty(FacetName) || string.IsNullOrEmpty(FacetViewName)) return null;

            var contextService = FrameworkServices.Services.ServiceLocator.Current.GetService<Evvitor.Base.Framework.Services.ContextService.IContextService>();
            if (contextService == null) return null;

            // RunAsViewer forces the Viewer role in place of the current role. The facet and its
            // view are looked up by name in the context's facets, so the context and its storage
            // must be set.
            return new FrameworkServices.Configuration.Rules.ContextToken(context: context,
                                role: RunAsViewer ? Rules.Role.Viewer : contextService.CurrentRole,
                                user: context.Storage.CurrentUserEntity,
                                facet: context.Facets[FacetName],
                                facetView: FacetName != null ? context.Facets[FacetName].Type.FacetViews[FacetViewName] : null,
                                cancellationToken: default(System.Threading.CancellationToken));
        }

    }

    #endregion
}
