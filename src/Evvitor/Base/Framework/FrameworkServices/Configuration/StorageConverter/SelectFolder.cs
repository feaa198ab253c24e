/*
 * Selects folders and runs nested entries on each of them. With a context entity, the selection is
 * the child folders of a folder, or the parent folder of an item or diagram; with a storage, it is
 * every folder found there. RootOnly narrows either selection to folders without a parent.
 * Evaluate then either reports whether anything was selected or applies every nested entry to
 * every selected folder.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    public class SelectFolder : ConverterEntry, IConverterBox
    {
        [XmlAttribute]
        [DefaultValue(false)]
        public Boolean RootOnly { get; set; }

        [XmlElement("ConvertDiagram", typeof(ConvertDiagram))]
        [XmlElement("ConvertFolderToDiagram", typeof(ConvertFolderToDiagram))]
        [XmlElement("ConvertItem", typeof(ConvertItem))]
        [XmlElement("DropDiagram", typeof(DropDiagram))]
        [XmlElement("DropFolder", typeof(DropFolder))]
        [XmlElement("DropItem", typeof(DropItem))]
        [XmlElement("SelectDiagram", typeof(SelectDiagram))]
        [XmlElement("SelectFolder", typeof(SelectFolder))]
        [XmlElement("SelectItem", typeof(SelectItem))]
        [XmlElement("SelectWithAttribute", typeof(SelectWithAttribute))]
        public SyncableLinkedList<ConverterEntry> OrderedEntries { get; } = new SyncableLinkedList<ConverterEntry>();

        /// <summary>
        /// Performs the conversion based on the given context entity.
        /// </summary>
        public override Boolean Run(IEntity context, ConverterOptions options)
        {
            IEnumerable<IFolder> selection = Enumerable.Empty<IFolder>();
            switch (context)
            {
                // A folder selects its children, not itself, so the nested entries act one level
                // down.
                case IFolder folder:
                    selection = folder.GetChildFolders();
                    break;
                // Items and diagrams without a parent, and any other kind of entity, leave the
                // selection empty and make the method return false.
                case IItem item when item.Parent != null:
                    selection = item.Parent.YieldThis();
                    break;
                case IDiagram diagram when diagram.Parent != null:
                    selection = diagram.Parent.YieldThis();
                    break;
            }
            // This check runs before the RootOnly filter, so a non-empty selection can still
            // become empty, in which case Evaluate returns false. Example: with RootOnly set, an
            // item inside a subfolder selects that subfolder, which is then dropped because it has
            // a parent.
            if (selection.Count() == 0)
            {
                return false;
            }
            IEnumerable<IFolder> filteredSelection = this.RootOnly ? selection.Where((entity) => entity.Parent == null) : selection.Select((entity) => entity);
            return this.Evaluate(filteredSelection, options);
        }

        /// <summary>
        /// Performs the conversion on the database items, based in the query.
        /// </summary>
        public override Boolean Run(IStorage context, ConverterOptions options)
        {
            // Only IFolder is queried, the remaining arguments are passed as null, and OfType
            // keeps just the folder results.
            IEnumerable<IFolder> selection = Evvitor.StorageFindEntitiesUtility.FindEntities(context, new Type[]
            {
                typeof(IFolder)
            }, null, null, null, null, null).OfType<IFolder>();
            if (selection.Count() == 0)
            {
                return false;
            }
            IEnumerable<IFolder> filteredSelection = this.RootOnly ? selection.Where((entity) => entity.Parent == null) : selection.Select((entity) => entity);
            return this.Evaluate(filteredSelection, options);
        }

        /// <summary>
        /// With no nested entries, this acts as a test that is true when at least one folder passed
        /// the filter. Otherwise the entries run in list order, all of them on one folder before
        /// any run on the next, and the result is true if any single run returned true.
        /// </summary>
        private Boolean Evaluate(IEnumerable<IFolder> selection, ConverterOptions options)
        {
            if (this.OrderedEntries.Count() == 0)
            {
                return selection.Count() > 0;
            }
            Boolean hasAnyResult = false;
            foreach (IFolder entity in selection)
            {
                foreach (ConverterEntry e in this.OrderedEntries)
                {
                    if (e.Run(entity, options))
                    {
                        hasAnyResult = true;
                    }
                }
            }
            return hasAnyResult;
        }
    }
}
