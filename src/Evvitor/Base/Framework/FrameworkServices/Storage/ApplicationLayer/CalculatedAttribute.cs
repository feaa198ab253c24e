/*
 * Represents an attribute whose value is not stored but computed by a value provider, which is
 * created lazily from the attribute type reference's provider definition. Every read, write,
 * emptiness check and write-permission check is forwarded to that provider, along with the
 * storage's current context, the owning entity, the culture and the attribute type name. Storables
 * returned by writes are collected in a set for the caller to pick up. The attribute always
 * reports itself as transient and never persistent. Its nested primary key is built from the
 * entity key, the type and the culture's LCID, and is compared ignoring case.
 */
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer
{
    public class CalculatedAttribute : IAutoAttribute, IAttributePlainText
    {
        #region Fields

        private readonly AttributeDataType _dataType;

        private readonly ApplicationLayerStorage _storage;

        private readonly Lazy<IAttributeValueProvider> _valueProvider;

        #endregion Fields

        #region Constructors

        public CalculatedAttribute(ApplicationLayerStorage storage, EntityProxy entity, IAttributeType attrType, AttributeTypeRef attrTypeRef, CultureInfo culture)
        {
            Entity = entity;
            _storage = storage;
            // The provider is built on first use, so constructing the attribute does not create
            // it. GetInstance receives a null context here; the live storage context is instead
            // passed on each provider call.
            _valueProvider = new Lazy<IAttributeValueProvider>(() => attrTypeRef.ValueProviderDefinition.GetInstance((IContext)null));
            Type = attrType.Name;
            _dataType = attrType.DataType;
            Culture = culture;
            // The key holds a reference back to this attribute and rebuilds its string from the
            // current properties each time it is asked.
            PrimaryKey = new CalculatedAttributePrimaryKey(this);
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Nothing is cached: each read asks the provider again with the storage's context at that
        /// moment.
        /// </summary>
        public bool CanWrite => _valueProvider.Value.CanWrite(_storage.Context, Entity, Culture, Type);

        public CultureInfo Culture { get; }

        public IEntity Entity { get; }

        public IPrimaryKey EntityKey => Entity.PrimaryKey;

        public bool IsEmpty => _valueProvider.Value.IsEmpty(_storage.Context, Entity, Culture, Type);

        public bool IsPersistent => false;

        public bool IsTransient => true;

        public string PlainTextValue
        {
            get
            {
                // Only an Html attribute holding a string yields plain text. Any other data type,
                // or a null or non-string value, returns null, even for ordinary text attributes.
                // Reading Value here calls the provider.
                if (_dataType == AttributeDataType.Html && Value is string html)
                {
                    return FrameworkServices.Utilities.HtmlUtility.HtmlToPlainText(html);
                }

                return null;
            }
        }

        public IPrimaryKey PrimaryKey { get; }

        public IStorage Storage => _storage;

        public string Type { get; }

        public object Value
        {
            get => _valueProvider.Value.GetValue(_storage.Context, Entity, Culture, Type);
            // The provider's returned sequence is materialised and merged into Storables. The
            // HashSet drops duplicates, and nothing in this class clears it, so it accumulates
            // across repeated writes.
            set => _valueProvider.Value.SetValue(_storage.Context, Entity, Culture, Type, value)
                                .ToList()
                                .ForEach(s => Storables.Add(s));
        }

        public HashSet<IStorable> Storables { get; } = new HashSet<IStorable>();

        #endregion Properties

        public IAttributeValueProvider GetValueProvider()
        {
            // Reading Value here forces the provider to be created if it has not been already.
            return _valueProvider?.Value;
        }

        #region Nested Types

        private class CalculatedAttributePrimaryKey : IPrimaryKey
        {
            #region Fields

            private readonly CalculatedAttribute _calculatedAttribute;

            #endregion Fields

            #region Constructors

            public CalculatedAttributePrimaryKey(CalculatedAttribute calculatedAttribute)
            {
                _calculatedAttribute = calculatedAttribute;
            }

            #endregion Constructors

            #region Properties

            public IStorage Storage => _calculatedAttribute.Storage;

            #endregion Properties

            #region IPrimaryKey Members

            /// <summary>
            /// A null key or any other key type sorts before this one (-1). Otherwise key strings
            /// are compared ignoring case, so types differing only in case compare as 0.
            /// </summary>
            public int CompareTo(IPrimaryKey other)
            {
                if (other is null or not CalculatedAttributePrimaryKey)
                {
                    return -1;
                }

                return StringComparer.InvariantCultureIgnoreCase.Compare(ToKeyString(), other.ToKeyString());
            }

            public int CompareTo(object obj)
            {
                if (obj is not CalculatedAttributePrimaryKey storableKey)
                {
                    return -1;
                }

                return StringComparer.InvariantCultureIgnoreCase.Compare(ToKeyString(), storableKey.ToKeyString());
            }

            /// <summary>
            /// Only another calculated-attribute key can be equal, and only when the key strings
            /// match ignoring case.
            /// </summary>
            public bool Equals(IPrimaryKey other)
            {
                if (other is null or not CalculatedAttributePrimaryKey)
                {
                    return false;
                }

                return StringComparer.InvariantCultureIgnoreCase.Equals(ToKeyString(), other.ToKeyString());
            }

            public IStorable Load()
            {
                // No storage lookup happens: the key resolves straight back to the attribute that
                // created it.
                return _calculatedAttribute;
            }

            public string ToKeyString()
            {
                // For entity key "E1", type "Title" and culture en-US (LCID 1033), this gives
                // "STATIC_ATTRIBUTE::E1::Title::1033".
                return $"STATIC_ATTRIBUTE::{_calculatedAttribute.EntityKey.ToKeyString()}::{_calculatedAttribute.Type}::{_calculatedAttribute.Culture.LCID}";
            }

            #endregion IPrimaryKey Members
        }
        #endregion Nested Types
    }
}
