namespace Evvitor.Base.Framework.Services.OperationsService.Models
{
    /// <summary>
    /// The affiliation of a user to a company, with the role the user has there.
    /// </summary>
    public sealed class AffiliationDto
    {
        /// <summary>
        /// Gets or sets the company of the affiliation.
        /// </summary>
        public string CompanyId { get; set; }

        /// <summary>
        /// Gets or sets the role of the user in the company.
        /// </summary>
        public UserRole Role { get; set; }
    }
}
