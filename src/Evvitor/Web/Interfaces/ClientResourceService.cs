/*
 * Holds a fixed list of client resource keys together with an ordering sequence. The params-only
 * constructor leaves Sequence at 0, while the other constructor sets it. ResourceKeys yields an
 * empty sequence when a null array was passed.
 */
using System.Collections.Generic;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Services;
using System.Web;

namespace Evvitor.Web.Interfaces
{
    // Client resources are defaults and cannot be removed later
    public class ClientResourceService : IClientResourceService
    {
        /// <summary>
        /// Stores the array reference as passed, so it may be null; the ResourceKeys getter handles
        /// that case.
        /// </summary>
        private string[] _keys;

        public ClientResourceService(params string[] keys)
        {
            _keys = keys;
        }

        public ClientResourceService(int customSequence, params string[] keys) : this(keys)
        {
            Sequence = customSequence;
        }

        public IEnumerable<string> ResourceKeys
        {
            get { return (_keys ?? new string[0]); }
        }

        public int Sequence { get; private set; }

        public string ServiceName
        {
	        get { return "Client Resource Service"; }
        }
    }
}
