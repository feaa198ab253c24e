/*
 * Holds one object read during import: its names and type strings, its z-index, its kind, its
 * attributes as string pairs and lists of related reading objects.
 */
using System;
using System.Collections.Generic;
using Evvitor.Base.Framework;


namespace Evvitor.Plugin.Document.Importer
{
    internal class ReadingObject
    {
        #region properties ***************************************************************

        public string DisplayType { get; set; }
        public Tuple<string, string, string, string> FAD { get; set; }
        public string ItemType { get; set; }

        public string ReadingName { get; set; }

        public int ShapeZIndex { get; set; }

        public ImporterConverter.ObjectKind Type { get; set; }

        /// <summary>
        /// Created empty and never replaced, so callers fill it in place.
        /// </summary>
        public Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Maps each key to a list of reading objects; like Attributes, it can be filled but not
        /// reassigned.
        /// </summary>
        public Dictionary<string, List<ReadingObject>> ConnectionWith { get; } =
            new Dictionary<string, List<ReadingObject>>();

        #endregion

        #region fields *********************************************************************
        private List<IItem> _connectionItems = new List<IItem>();

        private List<IShape> _connectionShapes = new List<IShape>();
        private List<IShape> _shapes = new List<IShape>();

        #endregion
    }
}
