/*
 * Get turns a Mention, a filter string and a ProxyBase into a sequence of MentionCandidate values.
 */
using System.Collections.Generic;

using Evvitor.Base.Framework.BusinessObjects;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Editor
{
    public interface IMentionProvider
    {
        IEnumerable<MentionCandidate> Get(Mention mention, string filter, ProxyBase proxy);
    }
}
