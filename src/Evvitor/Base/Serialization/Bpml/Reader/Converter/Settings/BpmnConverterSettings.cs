/*
 * Settings for a BPMN converter, holding only a file name.
 */
using System;

namespace Evvitor.Base.Serialization.Bpml.Reader.Converter.Settings
{
    public class BpmnConverterSettings
    {
        public string FileName { get; set; }
    }
}
