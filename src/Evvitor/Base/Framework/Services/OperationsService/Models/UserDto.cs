using System.Collections.Generic;

namespace Evvitor.Base.Framework.Services.OperationsService.Models
{
    /// <summary>
    /// A user of the operations service with the companies the user is affiliated to.
    /// </summary>
    public sealed class UserDto
    {
        /// <summary>
        /// Gets or sets the affiliations of the user, one per company.
        /// </summary>
        public IEnumerable<AffiliationDto> Affiliations { get; set; }
    }
}
