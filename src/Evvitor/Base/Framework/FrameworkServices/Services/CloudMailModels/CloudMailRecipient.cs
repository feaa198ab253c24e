/*
 * Describes a mail recipient by address and name, plus the preferred data culture as an integer
 * LCID.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Services.CloudMailModels
{
    public class CloudMailRecipient
    {
        public string EmailAddress { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Just use CultureInfo.CurrentCulture.LCID here.
        /// </summary>
        public int PreferredDataCultureLCID { get; set; }
    }
}
