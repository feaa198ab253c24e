/*
 * Identifies an entry by its proxy instance or, when there is no proxy, by its structure node. A
 * key that has a proxy ignores its structure node in comparisons.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    [DebuggerDisplay("{DebuggerDisplay,nq}")]
    internal class ProxyKey : IEquatable<ProxyKey>
    {
        private readonly ProxyBase _proxy;

        private readonly StructureNode _structureNode;

        internal ProxyKey(ProxyBase proxy)
        {
            _proxy = proxy;
        }

        internal ProxyKey(ProxyBase proxy, StructureNode structureNode)
            : this(proxy)
        {
            _structureNode = structureNode;
        }

        /// <summary>
        /// Shown in the debugger as the key's hash code.
        /// </summary>
        private string DebuggerDisplay
        {
            get
            {
                return $"{GetHashCode()}";
            }
        }

        public override bool Equals(object obj)
        {
            return obj is ProxyKey && this.Equals((ProxyKey)obj);
        }

        /// <summary>
        /// A proxy on only one side means unequal, and two proxies must be the same instance. When
        /// both proxies are missing, the structure nodes are compared with ==.
        /// </summary>
        public bool Equals(ProxyKey other)
        {
            if (other == null)
            {
                return false;
            }

            if (_proxy == null && other._proxy != null)
            {
                return false;
            }

            if (_proxy != null && other._proxy == null)
            {
                return false;
            }

            if (_proxy == null && other._proxy == null)
            {
                return this._structureNode == other._structureNode;
            }

            return ReferenceEquals(_proxy, other._proxy);
        }

        /// <summary>
        /// Follows the same order as Equals: the proxy's hash first, else the structure node's
        /// hash, else this object's identity hash.
        /// </summary>
        public override int GetHashCode()
        {
            if (_proxy != null)
            {
                return _proxy.GetHashCode();
            }

            if (_structureNode != null)
            {
                return _structureNode.GetHashCode();
            }

            return RuntimeHelpers.GetHashCode(this);
        }
    }
}
