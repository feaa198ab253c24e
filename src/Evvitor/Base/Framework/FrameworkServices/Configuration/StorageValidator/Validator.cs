/*
 * A validator configuration is a tree of entries read from XML: groups, references to groups in
 * other validators, and custom validator elements. Validate walks the top-level entries in list
 * order, calls each one's Validate with the same two storages, and gathers every result into one
 * ConcurrentBag, whose enumeration order does not follow the entry order. ValidatorGroupRef finds
 * its target by loading another Validator from the validator storage and picking a top-level group
 * by id. When either lookup fails, it logs a warning and contributes no results.
 */
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageValidator
{
    [XmlType(Namespace = ConfigurationUtility.ConfigNS)]
    [XmlRootAttribute(nameof(Validator), Namespace = ConfigurationUtility.ConfigNS, IsNullable = true)]
    [DotNetFrameworkXmlSerializer(false)]
    public class Validator : ValidatorEntry, IApplicationObject
    {
        /// <summary>
        /// Holds the top-level entries keyed by Id. ValidatorGroupRef searches only this
        /// dictionary, so only top-level groups can be referenced.
        /// </summary>
        private ReadOnlyDictionary<String, ValidatorEntry> _entries;

        [XmlElement(nameof(ValidatorGroup), typeof(ValidatorGroup))]
        [XmlElement(nameof(ValidatorGroupRef), typeof(ValidatorGroupRef))]
        [XmlElement("Validator", typeof(CustomValidator))]
        public SyncableLinkedList<ValidatorEntry> OrderedEntries { get; } = new SyncableLinkedList<ValidatorEntry>();

        public Validator()
        {
            this._entries = this.OrderedEntries.CreateDictionary(e => e.Id);
        }

        [XmlIgnore]
        public ReadOnlyDictionary<String, ValidatorEntry> Entries => this._entries;

        private ApplicationLayerStorage _storage;

        [XmlIgnore]
        public ApplicationLayerStorage Storage 
        { 
            get => this._storage; 
            // Pushes the value to the top-level entries that implement IApplicationObject. Entries
            // inside groups are not visited.
            set
            {
                this._storage = value;
                foreach(IApplicationObject child in this.OrderedEntries.OfType<IApplicationObject>())
                {
                    child.Storage = value;
                }
            }
        }

        public override IEnumerable<OperationDataResult<IValidator>> Validate(IStorage validatorStorage, IStorage storage)
        {
            ConcurrentBag<OperationDataResult<IValidator>> res = new ConcurrentBag<OperationDataResult<IValidator>>();

            foreach (ValidatorEntry entry in this.OrderedEntries)
                foreach (OperationDataResult<IValidator> validator in entry.Validate(validatorStorage, storage))
                    res.Add(validator);

            return res;
        }
    }

    public abstract class ValidatorEntry
    {
        [XmlAttribute]
        public String Id { get; set; }

        public abstract IEnumerable<OperationDataResult<IValidator>> Validate(IStorage validatorStorage, IStorage storage);
    }

    /// <summary>
    /// Its XmlElement maps only the Validator element, so a group read from XML holds custom
    /// validators and not nested groups or refs.
    /// </summary>
    public class ValidatorGroup : ValidatorEntry
    {
        [XmlElement("Validator", typeof(CustomValidator))]
        public SyncableLinkedList<ValidatorEntry> OrderedEntries { get; } = new SyncableLinkedList<ValidatorEntry>();

        public override IEnumerable<OperationDataResult<IValidator>> Validate(IStorage validatorStorage, IStorage storage)
        {
            ConcurrentBag<OperationDataResult<IValidator>> res = new ConcurrentBag<OperationDataResult<IValidator>>();

            foreach (ValidatorEntry entry in this.OrderedEntries)
                foreach (OperationDataResult<IValidator> validator in entry.Validate(validatorStorage, storage))
                    res.Add(validator);

            return res;
        }
    }

    public class ValidatorGroupRef : ValidatorEntry
    {
        [XmlAttribute]
        public String GroupId { get; set; }

        [XmlAttribute] 
        public String Validator { get; set; }

        /// <summary>
        /// Uses validatorStorage both to find the referenced Validator and to run the group, so the
        /// group's validators receive the same two storages as this ref.
        /// </summary>
        public override IEnumerable<OperationDataResult<IValidator>> Validate(IStorage validatorStorage, IStorage storage)
        {
            if (!TryGetConversionGroup(validatorStorage, out ValidatorGroup validatorGroup))
                return Enumerable.Empty<OperationDataResult<IValidator>>();

            return validatorGroup.Validate(validatorStorage, storage);
        }

        private bool TryGetConversionGroup(IStorage storage, out ValidatorGroup group)
        {
            group = null;
            if (!storage.TryGetObject(this.Validator, out Validator val))
            {
                storage.GetEventLog().LogWarning("Validator \"{Validator}\" can not be found! (ValidatorGroupRef)", this.Validator);
                return false;
            }

            // A blank GroupId falls back to this entry's own Id and is written back, so later
            // calls skip this step. A ref with Id "Common" and no GroupId targets group "Common".
            if (String.IsNullOrEmpty(this.GroupId))
                this.GroupId = this.Id;

            // The entry must exist at top level and must be a ValidatorGroup. A custom validator
            // with that id is rejected with the same warning.
            if (!val.Entries.TryGetValue(this.GroupId, out ValidatorEntry entry) || !(entry is ValidatorGroup))
            {
                storage.GetEventLog().LogWarning("Validator \"{Validator}\" does not contain a ValidatorGroup \"{GroupId}\" on top level! (ValidatorGroupRef)", this.Validator, this.GroupId);
                return false;
            }

            group = (ValidatorGroup)entry;
            return group != null;
        }
    }

    /// <summary>
    /// Gives validator provider settings NS as their default namespace in place of the base one.
    /// </summary>
    public class ValidatorSetting : ProviderSetting<IValidator>
    {
        private const String NS = "Evvitor.Base.Framework.FrameworkServices.Storage.Validators";

        [XmlIgnore]
        protected override String DefaultNamespace => NS;
    }
}
