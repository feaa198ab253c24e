/*
 * Keeps the z-index of a diagram's structure-building shapes in the order DiagramShapesSorter
 * defines, spacing the values 100 apart. Reset renumbers every shape as 100, 200, 300 and so on.
 * Update only moves shapes whose value falls outside their neighbours', placing each at the
 * midpoint of the gap and renumbering everything once no gap is left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    public class ZIndexUpdater
    {
        private readonly IDiagram _diagram;

        private readonly List<IShape> _shapes;

        public ZIndexUpdater(IDiagram diagram)
        {
            _diagram = diagram;
            // The shape list is captured once here, so shapes added to the diagram later are not
            // seen by this instance.
            _shapes = _diagram.GetShapes().Where(s => s.IsStructureBuilding()).ToList();
        }

        public string CurrentOrderInformation
        {
            get { return string.Join(", ", this.GetCurrent().Select((x) => $"{x.OriginKey}:{x.Type}:{x.ZIndex}")); }
        }

        public void Reset()
        {
            using (TransactionScope transaction = new TransactionScope(_diagram.Storage))
            {
                List<IShape> shapeList = new List<IShape>(_shapes);
                DiagramShapesSorter diagramShapesSorter = new DiagramShapesSorter(shapeList);
                shapeList.Sort(diagramShapesSorter);
                this.Reset(shapeList);
                transaction.Commit();
            }
        }

        public void Update()
        {
            // The first shape is set straight to 100, outside any transaction.
            if (_shapes.One())
            {
                _shapes[0].ZIndex = 100;
            }
            else
            {
                List<IShape> sortedList = new List<IShape>(_shapes);

                DiagramShapesSorter diagramShapesSorter = new DiagramShapesSorter(sortedList);

                sortedList.Sort(diagramShapesSorter);

                using (TransactionScope transaction = new TransactionScope(_diagram.Storage))
                {
                    // Starts at index 1 so the first shape keeps its value and anchors the rest; a
                    // shape moved in one step becomes the left bound of the next.
                    for (int i = 1; i < sortedList.Count; i++)
                    {
                        IShape shape = sortedList[i];
                        int leftZindex = sortedList[i - 1].ZIndex;
                        // The last shape has no right neighbour, so its bound is left + 200; for
                        // example, neighbours 100 and 300 with the shape at 50 move it to 200.
                        int rightZindex = (i < sortedList.Count - 1 ? sortedList[i + 1].ZIndex : leftZindex + 200);
                        if (leftZindex >= shape.ZIndex || shape.ZIndex >= rightZindex)
                        {
                            if (leftZindex <= rightZindex)
                            {
                                if (this.SetZindexBetween(sortedList, shape, leftZindex, rightZindex))
                                {
                                    break;
                                }
                            }
                            else
                            {
                                // When the neighbours are themselves out of order, the shape goes
                                // 100 above its left neighbour instead.
                                shape.ZIndex = leftZindex + 100;
                            }
                        }
                    }

                    transaction.Commit();
                }
            }
        }

        private IEnumerable<IShape> GetCurrent()
        {
            return this._shapes.OrderBy((x) => x.ZIndex);
        }

        private void Reset(List<IShape> shapes)
        {
            int counter = 0;
            foreach (IShape shape in shapes)
            {
                counter += 100;
                shape.ZIndex = counter;
            }
        }

        /// <summary>
        /// Returns true after renumbering the whole list when no integer lies strictly between the
        /// bounds, as with 100 and 101, which tells Update to stop.
        /// </summary>
        private bool SetZindexBetween(List<IShape> sortlist, IShape shape, int leftZIndex, int rightZIndex)
        {
            int distance = rightZIndex - leftZIndex;
            if (distance < 2)
            {
                this.Reset(sortlist);
                return true;
            }

            shape.ZIndex = leftZIndex + distance / 2;
            return false;
        }
    }
}
