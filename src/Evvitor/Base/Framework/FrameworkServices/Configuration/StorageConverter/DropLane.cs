/*
 * Deletes lanes chosen by lane type and by the type of their diagram, either within one diagram or
 * across a whole storage. Both Run overloads collect candidate lanes and filter them through
 * ApplyFilter. Each lane that passes is deleted by primary key, and the overload returns false
 * when nothing matched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;


namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    public class DropLane :
      ConverterEntry
    {
        #region Properties (2) 

        /// <summary>
        /// Required type of the lane's diagram; null disables the check.
        /// </summary>
        [XmlAttribute]
        public string In { get; set; }

        /// <summary>
        /// Required lane type; null disables the check, while an empty string matches only lanes
        /// whose type is null or empty.
        /// </summary>
        [XmlAttribute]
        public string Type { get; set; }

        #endregion Properties 
        #region Methods (4) 

        // Private Methods (2) 

        private static void PerformDrop(ILane lane)
        {
            lane.Storage.Delete(lane.PrimaryKey);
        }

        /// <summary>
        /// Keeps lanes that pass both filters. A lane without a diagram passes the In filter; null
        /// lanes are skipped.
        /// </summary>
        private List<ILane> ApplyFilter(IEnumerable<ILane> lanes)
        {
            List<ILane> result = new List<ILane>();

            foreach (var lane in lanes)
            {
                if (lane != null)
                {
                    if ((this.Type != null) && ((lane.Type ?? string.Empty) != this.Type))
                    {
                        continue;
                    }

                    if ((this.In != null) && (lane.Diagram != null) && ((lane.Diagram.Type ?? string.Empty) != this.In))
                    {
                        continue;
                    }

                    result.Add(lane);
                }
            }

            return result;
        }
        // Public Methods (2) 

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            // Only a diagram supplies lanes; any other entity leaves the sequence empty and the
            // method returns false.
            IEnumerable<ILane> lanes = Enumerable.Empty<ILane>();

            if (entity is IDiagram diagram)
            {
                lanes = diagram.GetLanes();
            }

            var results = ApplyFilter(lanes);
            if (results.IsEmpty())
            {
                return false;
            }

            foreach (var result in results)
            {
                PerformDrop(result);
            }

            return true;
        }

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            // Type also narrows the FindEntities search; with Type null, null is passed and
            // ApplyFilter does all the filtering.
            var lanes = storage.FindEntities(new[] { typeof(ILane) }, null, Type?.YieldThis().ToArray()).OfType<ILane>();

            var results = ApplyFilter(lanes);
            if (results.IsEmpty())
            {
                return false;
            }

            foreach (var result in results)
            {
                PerformDrop(result);
            }

            return true;
        }
        #endregion Methods 
    }
}
