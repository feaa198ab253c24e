using System;
using System.Collections.Generic;
using Evvitor.Base.Framework;

namespace Evvitor.Base.Rendering
{
    /// <summary>
    /// Entry point for automatic layouts and disposable; each corona layout it returns is
    /// disposable as well.
    /// </summary>
    public interface ILayouter : IDisposable
    {
        /// <summary>
        /// Layout a diagram with the Evvitor corona layout for a object-type centered
        /// diagram with connection-type objects to be placed around the centered object.
        /// </summary>
        /// <param name="centerShape">shape at the center of the corona diagram</param>
        /// <param name="ignoresStructure">set to true if the structure should not be fulfilled</param>
        /// <returns>the object to apply the current layout step</returns>
        ICoronaLayout LayoutCoronaDiagram(IShape centerShape, bool ignoresStructure);

        /// <summary>
        /// Layout a workflow/process diagram.
        /// May be used to layout other shapes but a /group and /container.
        /// </summary>
        /// <param name="diagram">diagram to be layouted</param>
        /// <param name="isVertical">workflow positions are given by the regarding lane; e.g. swim lane</param>
        /// <param name="horizontalCompressionLevels">see description of programming reference (ADK)</param>
        /// <param name="verticalCompressionLevels">see description of programming reference (ADK)</param>
        void LayoutProcessDiagram(IDiagram diagram, bool isVertical, short horizontalCompressionLevels, short verticalCompressionLevels);

        /// <summary>
        /// Layout a workflow/process diagram.
        /// May be used to layout other shapes but a /group and /container.
        /// </summary>
        /// <param name="shapes">shapes to be layouted in the given order - the underlying layout algorithm may optimize some shape positions</param>
        /// <param name="isVertical">workflow positions are given by the regarding lane; e.g. swim lane</param>
        /// <param name="horizontalCompressionLevels">see description of programming reference (ADK)</param>
        /// <param name="verticalCompressionLevels">see description of programming reference (ADK)</param>
        void LayoutProcessDiagram(IEnumerable<IShape> shapes, bool isVertical, short horizontalCompressionLevels, short verticalCompressionLevels);
    }
}
