using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
    /// <summary>
    /// Defines which data is used as input and output signature by an <see cref="BpmlManualTask"/>.
    /// It is defined in form of a set of references to different <see cref="BpmlDataInput"/> and <see cref="BpmlDataOutput"/> instances that occur right before or after a <see cref="BpmlManualTask"/> has been completed, respectively.
    /// </summary>
    public class BpmlInputOutputSpecification : BpmlBaseElement
    {
        /// <summary>
        /// The id prefix for this type; the constructors build the same prefix directly into the
        /// id.
        /// </summary>
        private const string ID_IO_PREFIX_DEF = "IoSpecification";
        /// <summary>
        /// Holds inputs and outputs in the order they were added, and this order is the order in
        /// which they are serialized.
        /// </summary>
        private readonly List<BpmlDataHandover> _ioData;

        #region CONSTRUCTORS

        /// <summary>
        /// Creates a new <see cref="BpmlInputOutputSpecification"/> instance with an unique ID.
        /// </summary>
        public BpmlInputOutputSpecification()
        {
            // A fresh GUID becomes the origin key, so the input and output sets created later take
            // ids built from this same key.
            ReferenceOriginKey = Guid.NewGuid().ToString();
            // For example, key "abc" gives "IoSpecification_abc", and the sets created later get
            // "InputSet_abc" and "OutputSet_abc".
            Id = "IoSpecification_" + ReferenceOriginKey;
            _ioData = new List<BpmlDataHandover>();
        }

        /// <summary>
        /// Creates a new <see cref="BpmlInputOutputSpecification"/> instance with an ID based on the specified origin key.
        /// </summary>
        public BpmlInputOutputSpecification(string originKey)
        {
            // The caller supplies the key. Two specifications built with the same key get
            // identical ids, and so do their input and output sets.
            ReferenceOriginKey = originKey;
            Id = "IoSpecification_" + ReferenceOriginKey;
            _ioData = new List<BpmlDataHandover>();
        }

        #endregion CONSTRUCTORS

        #region BPML SERIALIZED PROPERTIES

        /// <summary>
        /// Gets or sets the ID of the <see cref="BpmlInputOutputSpecification"/> instance that serves as unique identifier.
        /// </summary>
        [XmlAttribute("id")]
        public string Id { get; set; }

        /// <summary>
        /// Gets the prefix used for the ID.
        /// </summary>
        [XmlIgnore]
        public string IdPrefix
        {
            get { return ID_IO_PREFIX_DEF; }
        }

        /// <summary>
        /// Gets or sets the optional collection of <see cref="BpmlDataInput"/> instances used as input.
        /// Each of these elements references the ID of a <see cref="BpmlDataItemInstance"/>.
        /// </summary>
        [XmlElement("inputSet", Order = 3, Type = typeof(BpmlInputSet))]
        public virtual BpmlInputSet InputSet { get; set; }

        /// <summary>
        /// Gets or sets the collection of <see cref="BpmlDataInput"/> and <see cref="BpmlDataOutput"/> instances.
        /// </summary>
        [XmlElement("dataInput", Order = 2, Type = typeof(BpmlDataInput))]
        [XmlElement("dataOutput", Order = 2, Type = typeof(BpmlDataOutput))]
        public virtual BpmlDataHandover[] IoData
        {
            get
            {
                // Returns a copy, so changing the returned array does not change the
                // specification. Use AddDataInput or AddDataOutput to add items.
                return this._ioData.ToArray();
            }
            set
            {
                // Replaces the current contents, and each element passes through the Add methods
                // so that it is also referenced from the matching set. The existing set references
                // are cleared first, so the sets keep their ids but are rebuilt from the new items.
                this._ioData.Clear();
                if (InputSet != null)
                {
                    InputSet.SerializableIoReferences = new string[0];
                }
                if (OutputSet != null)
                {
                    OutputSet.SerializableIoReferences = new string[0];
                }
                foreach (var element in value)
                {
                    // A null element matches neither type check, so it reaches the exception below
                    // instead of being skipped.
                    if (element is BpmlDataInput)
                    {
                        AddDataInput(element as BpmlDataInput);
                    }
                    else if (element is BpmlDataOutput)
                    {
                        AddDataOutput(element as BpmlDataOutput);
                    }
                    else
                    {
                        // The exception is thrown part-way through the loop. Elements added before
                        // the bad one stay in the list.
                        throw new ArgumentException("All elements must be of type '" + typeof(BpmlDataInput).Name + "' or '" + typeof(BpmlDataOutput).Name + "'. But at least one element is of type '" + (element != null ? element.GetType().Name : "null") + "'.", "value");
                    }
                }

            }
        }

        /// <summary>
        /// Gets or sets the optional collection of <see cref="BpmlDataOutput"/> instances used as output.
        /// </summary>
        [XmlElement("outputSet", Order = 4, Type = typeof(BpmlOutputSet))]
        public virtual BpmlOutputSet OutputSet { get; set; }

        #endregion BPML SERIALIZED PROPERTIES

        #region NON-BPML SERIALIZED PROPERTIES

        /// <summary>
        /// Gets the originKey used to make reference IDs unique.
        /// </summary>
        [XmlIgnore]
        public string ReferenceOriginKey { get; private set; }

        #endregion NON-BPML SERIALIZED PROPERTIES


        /// <summary>
        /// Adds an input and registers its id in InputSet. The input set is created on first use,
        /// so it is omitted from the XML while no input exists.
        /// </summary>
        public void AddDataInput(BpmlDataInput dataInput)
        {
            if (dataInput == null)
            {
                // A null input is ignored, so no list entry and no reference is made for it.
                return;
            }

            _ioData.Add(dataInput);

            if (InputSet == null)
            {
                InputSet = new BpmlInputSet(this.ReferenceOriginKey);
            }
            // Stores the input's Id at the time of the call. If the Id is changed later, the
            // stored reference is not updated.
            InputSet.AddDataRef(dataInput);
        }
        /// <summary>
        /// Works like AddDataInput, but for outputs and OutputSet.
        /// </summary>
        public void AddDataOutput(BpmlDataOutput dataOutput)
        {
            if (dataOutput == null)
            {
                return;
            }
            _ioData.Add(dataOutput);

            if (OutputSet == null)
            {
                OutputSet = new BpmlOutputSet(this.ReferenceOriginKey);
            }
            OutputSet.AddDataRef(dataOutput);
        }

        /// <summary>
        /// Matches on the item origin key with ordinal string equality, checking inputs only. A
        /// null key matches only items whose key is null.
        /// </summary>
        public bool ContainsDataInput(string itemOriginKey)
        {
            foreach (var e in this._ioData)
            {
                if (e is BpmlDataInput && e.ItemOriginKey == itemOriginKey)
                {
                    return true;
                }
            }
            return false;
        }
        public bool ContainsDataOutput(string itemOriginKey)
        {
            foreach (var e in this._ioData)
            {
                if (e is BpmlDataOutput && e.ItemOriginKey == itemOriginKey)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns the first matching input, or null when there is none. A key that was added twice
        /// is not reported.
        /// </summary>
        public BpmlDataInput FindDataInput(string itemOriginKey)
        {
            foreach (var e in this._ioData)
            {
                if (e is BpmlDataInput && e.ItemOriginKey == itemOriginKey)
                {
                    return e as BpmlDataInput;
                }
            }
            return null;
        }
        public BpmlDataOutput FindDataOutput(string itemOriginKey)
        {
            foreach (var e in this._ioData)
            {
                if (e is BpmlDataOutput && e.ItemOriginKey == itemOriginKey)
                {
                    return e as BpmlDataOutput;
                }
            }
            return null;
        }
        #region NESTED CLASSES


        /// <summary>
        /// References the collection of data used as input by an <see cref="BpmlManualTask"/>.
        /// </summary>
        public class BpmlInputSet : BpmlBaseElement
        {
            private const string ID_PREFIX_DEF = "InputSet";

            /// <summary>
            /// Holds the ids of the referenced inputs. Duplicates are kept if the same input is
            /// added twice.
            /// </summary>
            private readonly List<string> _ioReferences = new List<string>();

            #region CONSTRUCTORS

            public BpmlInputSet()
            {
                // This parameterless form also lets the XML serializer create instances.
                Id = "InputSet_" + Guid.NewGuid().ToString();
            }

            public BpmlInputSet(string originKey)
            {
                Id = "InputSet_" + originKey;
            }

            #endregion CONSTRUCTORS

            #region BPML SERIALIZED PROPERTIES

            /// <summary>
            /// Gets or sets the ID of this <see cref="BpmlInputSet"/> instance that serves as unique identifier.
            /// </summary>
            [XmlAttribute("id")]
            public string Id { get; set; }

            /// <summary>
            /// Gets or sets the optional collection of references to data used as input.
            /// </summary>
            [XmlElement("dataInputRefs", Order = 2, Type = typeof(string))]
            public string[] SerializableIoReferences
            {
                get { return this._ioReferences.ToArray(); }
                set
                {
                    this._ioReferences.Clear();
                    // Passing a null array causes AddRange to throw after the list has already
                    // been cleared.
                    this._ioReferences.AddRange(value);
                }
            }

            #endregion BPML SERIALIZED PROPERTIES

            public void AddDataRef(BpmlDataInput dataInput)
            {
                _ioReferences.Add(dataInput.Id);
            }
        }

        /// <summary>
        /// References the collection of data used as output by an <see cref="BpmlManualTask"/>
        /// </summary>
        public class BpmlOutputSet : BpmlBaseElement
        {
            public const string IdPrefixDef = "OutputSet";

            /// <summary>
            /// Holds the ids of the referenced outputs, in the order they were added.
            /// </summary>
            private readonly List<string> _ioReferences = new List<string>();

            public BpmlOutputSet()
            {
                Id = "OutputSet_" + Guid.NewGuid().ToString();
            }

            public BpmlOutputSet(string originKey)
            {
                Id = "OutputSet_" + originKey;
            }

            /// <summary>
            /// Gets or sets the ID of this <see cref="BpmlOutputSet"/> instance that serves as unique identifier.
            /// </summary>
            [XmlAttribute("id")]
            public string Id { get; set; }

            /// <summary>
            /// Gets or sets the optional collection of references to data used as output
            /// </summary>
            [XmlElement("dataOutputRefs", Order = 2, Type = typeof(string))]
            public string[] SerializableIoReferences
            {
                get
                {
                    return _ioReferences.ToArray();
                }
                set
                {
                    _ioReferences.Clear();
                    _ioReferences.AddRange(value);
                }
            }

            public void AddDataRef(BpmlDataOutput dataOutput)
            {
                _ioReferences.Add(dataOutput.Id);
            }
        }

        #endregion NESTED CLASSES
    }
}
