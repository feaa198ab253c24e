using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    using System.Collections.Generic;
    using System.Xml.Serialization;

    /// <summary>
    /// Native RelatedEntitiesContext extended with some mass edit specific properties and behavior.
    /// </summary>
    public class MassEditRelatedEntitiesContext : RelatedEntitiesContext
    {
        #region Properties
        /// <summary>
        /// Represents the origin context this instance has been cloned from.
        /// </summary>
        [XmlIgnore] public RelatedContextBase OriginContext { get; set; }
        #endregion

        /// <summary>
        /// Gets the candidates. For users and participants contexts the origin context
        /// provides them; otherwise the default candidates are returned.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="contextProxy">The proxy for the dimension or container item serving as our source.</param>
        /// <param name="filterText">The filter criterion.</param>
        /// <param name="limit">The limit.</param>
        /// <returns>All Candidates</returns>
        public override IEnumerable<ProxyBase> GetCandidates(ContextToken token, ProxyBase contextProxy, string filterText = null, int limit = 0)
        {
            // Users and participants contexts supply their own candidate lookup, so the origin
            // context is used instead of the plain relation search.
            if (OriginContext is UsersContext)
            {
                return OriginContext.GetCandidates(token, contextProxy, filterText, limit);
            }

            if (OriginContext is ParticipantsContext)
            {
                return OriginContext.GetCandidates(token, contextProxy, filterText, limit);
            }
            
            // The limit is not passed on here, so the base default applies.
            return base.GetCandidates(token, contextProxy, filterText);
        }
    }
}
