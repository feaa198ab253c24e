namespace Evvitor.Base.Framework.Services.OperationsService.Models
{
    /// <summary>
    /// The role of a user in a company, as the operations service hands it out.
    /// </summary>
    public enum UserRole
    {
        Contact,

        User,

        Administrator
    }
}
