/*
 * Describes a named storage value with its .NET type, copy mode and default value, plus generic
 * factories that take the type from the type argument.
 */
using Evvitor.Base.Framework.Method;
using System;

namespace Evvitor.Base.Framework.Storage
{
    [Serializable]
    public class StorageAttribute
    {
        public StorageAttribute(string name, Type valueType, AttributeCopyMode mode, object defaultValue)
        {
            Name = name;
            ValueType = valueType;
            CopyMode = mode;
            DefaultValue = defaultValue;
        }

        public AttributeCopyMode CopyMode { get; private set; }

        public object DefaultValue { get; private set; }
        public string Name { get; private set; }
        public Type ValueType { get; private set; }

        /// <summary>
        /// Lets an attribute be used wherever a string key is expected; a null attribute converts
        /// to null.
        /// </summary>
        public static implicit operator string(StorageAttribute attribute) => attribute?.Name;


        public static StorageAttribute Create<T>(string name, T defaultValue, AttributeCopyMode mode)
            => new StorageAttribute(name, typeof(T), mode, defaultValue);

        /// <summary>
        /// The default is default(T), so null for reference types and e.g. 0 for int.
        /// </summary>
        public static StorageAttribute Create<T>(string name, AttributeCopyMode mode)
            => new StorageAttribute(name, typeof(T), mode, default(T));


    }
}
