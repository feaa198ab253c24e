/*
 * Builds an ILayouter by unpacking a LayoutConfiguration into a CoronaLayoutSettings object and
 * handing it, with a license key and three process-flow spacing values, to a new
 * EvvitorProcessLayouter. The License overload turns a null license into a null key and forwards
 * to the string overload. That overload requires both layout-class delegates and then passes the
 * corona and process-flow fields to the private builder. The builder requires exactly nine
 * lane-class rows per half, copies orientations, arrays and delegates as given, and keeps the
 * settings object's own value for each nullable setting that arrives null.
 */
using System;
using System.ComponentModel;

namespace Evvitor.Base.Rendering
{
    /// <summary>
    /// Contains methods to create instances of ILayouter
    /// </summary>
    public static class LayouterFactory
    {
        #region Methods

        /// <summary>
        /// Creats a instance of ILayouter using the license and the specified configuration
        /// </summary>
        /// <param name="license">The license to use</param>
        /// <param name="configuration">The configuration to be used by the layouter</param>
        /// <returns>A new instance of ILayouter</returns>
        public static ILayouter CreateLayouter(License license, LayoutConfiguration configuration)
        {
            // A null license becomes a null key; neither overload checks the key, so it reaches
            // the layouter as given.
            return CreateLayouter((license != null) ? license.LicenseKey : null, configuration);
        }

        /// <summary>
        /// Creats a instance of ILayouter using the license and the specified configuration
        /// </summary>
        /// <param name="licenseKey">The license to use</param>
        /// <param name="configuration">The configuration to be used by the layouter</param>
        /// <returns>A new instance of ILayouter</returns>
        public static ILayouter CreateLayouter(String licenseKey, LayoutConfiguration configuration)
        {
            // Only the flow and corona class delegates are checked; the containing-lanes delegate
            // is forwarded without any check.
            if (configuration.GetFlowLayoutClassDelegate == null)
            {
                throw new ArgumentNullException("configuration.GetFlowLayoutClassDelegate");
            }

            if (configuration.GetCoronaLayoutClassDelegate == null)
            {
                throw new ArgumentNullException("configuration.GetCoronaLayoutClassDelegate");
            }

            // The Corona section supplies the settings values, while the three ProcessFlow spacing
            // values bypass the settings object and go straight to the layouter constructor.
            return __CreateLayouter(licenseKey, configuration.Corona.LeftHalfOrientationTop,
                                   configuration.Corona.RightHalfOrientationTop,
                                   configuration.Corona.LeftHalfOrientationBottom,
                                   configuration.Corona.RightHalfOrientationBottom,
                                   configuration.Corona.LeftHalfLaneClasses,
                                   configuration.Corona.RightHalfLaneClasses,
                                   null,
                                   configuration.GetFlowLayoutClassDelegate,
                                   configuration.GetCoronaLayoutClassDelegate,
                                   configuration.Corona.OptimizationStrategy,
                                   configuration.Corona.MaxObjectsInCoronaLane,
                                   configuration.Corona.CoronaMinHorzDist,
                                   configuration.Corona.CoronaMinVertDist,
                                   configuration.Corona.CoronaCenterWidth,
                                   configuration.Corona.CoronaCenterHeight,
                                   configuration.Corona.CxnPathMinOrthoDist,
                                   configuration.Corona.SuppressUnassigned,
                                   configuration.Corona.UsesMaximumCompression,
                                   configuration.ProcessFlow.FlowLaneSpacing,
                                   configuration.ProcessFlow.SwimLaneSpacing,
                                   configuration.ProcessFlow.EdgeSeperationSpace,
                                   configuration.GetContainingLanesDelegate);
        }

        /// <summary>
        /// The four orientations map by half and edge: topLeft becomes LeftHalfOrientationTop and
        /// bottomRight becomes RightHalfOrientationBottom, for example.
        /// </summary>
        private static ILayouter __CreateLayouter(String licenseKey, QuadrantOrientation topLeft,
                                                 QuadrantOrientation topRight, QuadrantOrientation bottomLeft,
                                                 QuadrantOrientation bottomRight, int[][] leftHalfCoronaLayoutClasses,
                                                 int[][] rightHalfCoronaLayoutClasses, Object objectClassGetter,
                                                 FlowLayoutClassGetter flowLayoutClassGetter,
                                                 CoronaLayoutClassGetter coronaLayoutClassGetter,
                                                 Int16? optimizationStrategy,
                                                 Int16? maxObjectsInCoronaLane, Int32? coronaMinHorzDist, Int32? coronaMinVertDist,
                                                 Int32? coronaCenterWidth, Int32? coronaCenterHeight, Int16? cxnPathMinOrthoDist,
                                                 Boolean? suppressesUnassignedObjectClasses, Boolean? usesMaximumCompression,
                                                 Int16? flowLaneSpacing, Int16? swimLaneSpacing, Int16? edgeSeparationSpace, 
                                                 ContainingLanesGetter containingLanesGetter)
        {
            // Each half must hold exactly nine lane-class rows; an array of eight throws
            // ArgumentOutOfRangeException before any settings object is built, and the inner
            // arrays are not inspected.
            if (leftHalfCoronaLayoutClasses.Length != 9)
            {
                throw (new ArgumentOutOfRangeException("leftHalfCoronaLayoutClasses", "leftHalfCoronaLayoutClasses.Length != 9"));
            }

            if (rightHalfCoronaLayoutClasses.Length != 9)
            {
                throw (new ArgumentOutOfRangeException("rightHalfCoronaLayoutClasses", "rightHalfCoronaLayoutClasses.Length != 9"));
            }

            // A fresh settings object is created so that its initial property values serve as the
            // fallbacks used below.
            var coronaLayoutSettings = new CoronaLayoutSettings();
            coronaLayoutSettings.LeftHalfOrientationTop = topLeft;
            coronaLayoutSettings.RightHalfOrientationTop = topRight;
            coronaLayoutSettings.LeftHalfOrientationBottom = bottomLeft;
            coronaLayoutSettings.RightHalfOrientationBottom = bottomRight;
            coronaLayoutSettings.LeftHalfCoronaLayoutClasses = leftHalfCoronaLayoutClasses;
            coronaLayoutSettings.RightHalfCoronaLayoutClasses = rightHalfCoronaLayoutClasses;
            coronaLayoutSettings.GetFlowLayoutClass = flowLayoutClassGetter;
            coronaLayoutSettings.GetCoronaLayoutClass = coronaLayoutClassGetter;
            coronaLayoutSettings.GetContainingLanes = containingLanesGetter;
            // Null means keep the settings object's current value: a null strategy leaves it
            // unchanged, while a value of 2 replaces it with 2.
            coronaLayoutSettings.OptimizationStrategy = optimizationStrategy ?? coronaLayoutSettings.OptimizationStrategy;
            coronaLayoutSettings.MaxObjectsInCoronaLane = maxObjectsInCoronaLane ?? coronaLayoutSettings.MaxObjectsInCoronaLane;
            coronaLayoutSettings.CoronaMinHorzDist = coronaMinHorzDist ?? coronaLayoutSettings.CoronaMinHorzDist;
            coronaLayoutSettings.CoronaMinVertDist = coronaMinVertDist ?? coronaLayoutSettings.CoronaMinVertDist;
            coronaLayoutSettings.CoronaCenterWidth = coronaCenterWidth ?? coronaLayoutSettings.CoronaCenterWidth;
            coronaLayoutSettings.CoronaCenterHeight = coronaCenterHeight ?? coronaLayoutSettings.CoronaCenterHeight;
            // The connection-path distance from the configuration lands in the property named
            // MinOrthoDist.
            coronaLayoutSettings.MinOrthoDist = cxnPathMinOrthoDist ?? coronaLayoutSettings.MinOrthoDist;
            coronaLayoutSettings.SuppressesUnassignedObjectClasses = suppressesUnassignedObjectClasses ?? coronaLayoutSettings.SuppressesUnassignedObjectClasses;
            coronaLayoutSettings.UsesMaximumCompression = usesMaximumCompression ?? coronaLayoutSettings.UsesMaximumCompression;
            // The three spacing values are passed on still nullable, without any fallback applied
            // here.
            return new EvvitorProcessLayouter(coronaLayoutSettings, licenseKey, flowLaneSpacing, swimLaneSpacing, edgeSeparationSpace);
        }
        #endregion
    }
}
