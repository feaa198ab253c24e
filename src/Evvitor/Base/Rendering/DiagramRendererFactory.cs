/*
 * Builds a StandardDiagramRenderer and its RenderingOptions by reflection. CreateDiagramRenderer
 * first gets a fresh option set from CreateDiagramRendererOptions, then applies the extra options
 * and an optional custom renderer instance through SetProperty, and finally passes the options to
 * the renderer's constructor. SetProperty sets public instance properties by name, converting
 * values with CommonUtility.ChangeType, and it logs and swallows its own failures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using static Evvitor.Base.Framework.FrameworkServices.ExternalServices;

namespace Evvitor.Base.Rendering {
    public class DiagramRendererFactory {
        #region Methods

        /// <summary>
        /// Returns null instead of throwing when any step fails, so callers must check the result.
        /// </summary>
        public static StandardDiagramRenderer CreateDiagramRenderer(string rendererTypeName, Predicate<IDiagram> InSelection, SortedDictionary<string, Object> additionalRenderingOptions, params object[] rendererArgs) {
            StandardDiagramRenderer dr = null;

            try {
                // Only the predicate is passed here; the extra options are applied just below.
                RenderingOptions renderingOptions = CreateDiagramRendererOptions(InSelection);

                if (additionalRenderingOptions != null) {
                    RenderingOptions rOptions = renderingOptions;
                    // A SortedDictionary enumerates in key order, so the options are set
                    // alphabetically by name.
                    foreach (var ro in additionalRenderingOptions) {
                        SetProperty(rOptions, ro.Key, ro.Value);
                    }
                }

                if (!string.IsNullOrEmpty(rendererTypeName)) {
                    // Type.GetType returns null for a name it cannot resolve, and Activator then
                    // throws, which sends control to the catch with dr still null. rendererArgs
                    // select which constructor is called.
                    var customRenderer = Activator.CreateInstance(Type.GetType(rendererTypeName), rendererArgs);                    
                    // If the options type has no public CustomRenderer property, SetProperty
                    // leaves the options unchanged.
                    SetProperty(renderingOptions, "CustomRenderer", customRenderer);
                }

                dr = new StandardDiagramRenderer(renderingOptions);
            } catch (Exception e) {
                SystemEventLog.LogEvent(typeof(DiagramRendererFactory), TraceEventType.Warning, 0, "{0}", e.Message);
                SystemEventLog.LogEvent(typeof(DiagramRendererFactory), TraceEventType.Verbose, 0, "{0}", e.StackTrace);
            }

            return dr;
        }

        /// <summary>
        /// Create a standard renderer option set enriched with additional supplied export options
        /// </summary>
        /// <param name="InSelection">A predicate determining whether a diagram should be exported</param>
        /// <param name="additionalRenderingOptions">A Dictionary of additional rendering options, set on the created option set</param>
        public static RenderingOptions CreateDiagramRendererOptions(Predicate<IDiagram> InSelection, SortedDictionary<string, Object> additionalRenderingOptions=null) {
            RenderingOptions renderingOptions = new RenderingOptions();                      
            // A null predicate leaves the option set's default in place.
            if (InSelection != null) {
                SetProperty(renderingOptions, "ExportableDiagramPredicate", InSelection);
            }

            if (additionalRenderingOptions != null) {
                foreach (string key in additionalRenderingOptions.Keys) {
                    SetProperty(renderingOptions, key, additionalRenderingOptions[key]);
                }
            }
            return renderingOptions;
        }

        public static Type GetStandardRendererType() {
            return Type.GetType("Evvitor.Base.Rendering.StandardDiagramRenderer, Evvitor.Base.Rendering");
        }

        private static Type GetStandardOptionsType() {
            // The '+' in the name marks RenderingOptions as a type nested in
            // StandardDiagramRenderer.
            return Type.GetType("Evvitor.Base.Rendering.StandardDiagramRenderer+RenderingOptions, Evvitor.Base.Rendering");
        }

        private static void SetProperty(Object @this, string propertyName, Object value) {
            try {
                if (@this != null && !string.IsNullOrEmpty(propertyName)) {
                    // Lookup is by exact, case-sensitive name; an unknown name finds nothing and
                    // is skipped without logging.
                    PropertyInfo propInfo = @this.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
                    if (propInfo != null) {
                        // If the property has no public setter, GetSetMethod returns null, and the
                        // resulting exception is handled by the catch below.
                        propInfo.GetSetMethod().Invoke(@this, new object[] { CommonUtility.ChangeType(value, propInfo.PropertyType) });
                    }
                }
            } catch (Exception e) {
                SystemEventLog.LogEvent(typeof(DiagramRendererFactory), TraceEventType.Warning, 0, "{0}", e.Message);
                SystemEventLog.LogEvent(typeof(DiagramRendererFactory), TraceEventType.Verbose, 0, "{0}", e.StackTrace);
                // Records whether the target was null, along with the name and value, so a failed
                // assignment can be traced.
                SystemEventLog.LogEvent(typeof(DiagramRendererFactory), TraceEventType.Verbose, 0, "Object null: {0}, propertyName: {1}, value {2}", @this == null, propertyName, value);
            }
        }

        #endregion Methods
    }
}
