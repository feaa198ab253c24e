/*
 * Declares an attribute with two flag fields that can be placed on types and most member kinds,
 * excluded from code coverage, with compiler warnings suppressed for the whole file.
 */
#pragma warning disable

using System;
using System.Diagnostics.CodeAnalysis;

// ReSharper disable once CheckNamespace
namespace Evvitor.Plugin.Document.RefitInternalGenerated
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Delegate), ExcludeFromCodeCoverage]
    sealed class PreserveAttribute: Attribute
    {
        /// <summary>
        /// Both flags are public fields that default to false and can be set as named arguments
        /// where the attribute is applied.
        /// </summary>
        public bool AllMembers;
        public bool Conditional;
    }
}
