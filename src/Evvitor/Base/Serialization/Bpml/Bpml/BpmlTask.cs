/*
 * Task node that also carries data input and output associations. These are kept in two separate
 * lists, filled through the Add methods or the property setter, and written as one array in which
 * inputs precede outputs. Each array item is written as dataInputAssociation or
 * dataOutputAssociation according to its runtime type, and always after the ioSpecification
 * element.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;
using Evvitor.Base.Framework;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
    public class BpmlTask : BpmlFlowNode
    {
        private const string _idPrefixDef = "Task";
        /// <summary>
        /// The two lists are kept apart so that output order follows the association kind.
        /// </summary>
        private readonly List<BpmlDataAssociation> _dataInputs = new List<BpmlDataAssociation>();
        private readonly List<BpmlDataAssociation> _dataOutputs = new List<BpmlDataAssociation>();

        public BpmlTask()
        {
        }

        public BpmlTask(BpmlDefinitions container, IItem item, CultureInfo culture, bool exportEvvitorAttributes)
            : base(container, item, culture, exportEvvitorAttributes)
        {
        }

        [XmlElement("dataInputAssociation", Order = 3, Type = typeof (BpmlDataInputAssociation))]
        [XmlElement("dataOutputAssociation", Order = 3, Type = typeof (BpmlDataOutputAssociation))]
        public BpmlDataAssociation[] DataIoAssociations
        {
            // Returns a new array each time, so changes made to it do not reach the task; use the
            // Add methods instead.
            get
            {
                var dataAssociations = new List<BpmlDataAssociation>();
                dataAssociations.AddRange(_dataInputs);
                dataAssociations.AddRange(_dataOutputs);
                return dataAssociations.ToArray();
            }
            // Replaces both lists. Null items are skipped, and an item of any other
            // BpmlDataAssociation subtype throws, leaving the items sorted before it in place.
            set
            {
                _dataInputs.Clear();
                _dataOutputs.Clear();
                foreach (var dataAssociation in value)
                {
                    if (dataAssociation != null)
                    {
                        if (dataAssociation is BpmlDataInputAssociation)
                        {
                            _dataInputs.Add(dataAssociation);
                        }
                        else if (dataAssociation is BpmlDataOutputAssociation)
                        {
                            _dataOutputs.Add(dataAssociation);
                        }
                        else
                        {
                            throw new ArgumentException("The value array must consist of '" +
                                                        typeof (BpmlDataInputAssociation).Name + "' or '" +
                                                        typeof (BpmlDataOutputAssociation).Name +
                                                        "' only but found a '" + dataAssociation.GetType().Name + "'.");
                        }
                    }
                }
            }
        }

        [XmlIgnore]
        public override string IdPrefix
        {
            get { return _idPrefixDef; }
        }

        [XmlElement("ioSpecification", Order = 2, Type = typeof (BpmlInputOutputSpecification))]
        public BpmlInputOutputSpecification IoSpecification { get; set; }

        /// <summary>
        /// No type check happens here. Whatever is added is listed among the inputs, so it is
        /// written before all outputs.
        /// </summary>
        public void AddDataInputAssociation(BpmlDataAssociation dataInputAssociation)
        {
            _dataInputs.Add(dataInputAssociation);
        }

        public void AddDataOutputAssociation(BpmlDataAssociation dataOutputAssociation)
        {
            _dataOutputs.Add(dataOutputAssociation);
        }
    }
}
