/*
 * Settings for converting into a diagram: an optional alternative name and an optional existing
 * diagram, both null by default.
 */
using System;
using Evvitor.Base.Framework;

namespace Evvitor.Base.Serialization.Bpml.Reader.Converter.Settings
{
    public class DiagramConverterSettings
    {
        public DiagramConverterSettings()
        {
            AlternativeDiagramName = null;
            ExistingDiagram = null;
        }

        public string AlternativeDiagramName { get; set; }
        public IDiagram ExistingDiagram { get; set; }
    }
}
