// Stands in for PhoneNumberUtil of the older libphonenumber C# port (namespace libphonenumber), which no
// registry serves: parses through the PhoneNumbers API of the libphonenumber-csharp package.
namespace libphonenumber
{
    public class PhoneNumberUtil
    {
        public enum PhoneNumberFormat
        {
            INTERNATIONAL = (int)PhoneNumbers.PhoneNumberFormat.INTERNATIONAL
        }

        public static PhoneNumberUtil Instance { get; } = new PhoneNumberUtil();

        /// <summary>Parses the text; a number without country code is read in the given two-letter region.</summary>
        public PhoneNumber Parse(string numberToParse, string defaultRegion)
        {
            try
            {
                return new PhoneNumber(PhoneNumbers.PhoneNumberUtil.GetInstance().Parse(numberToParse, defaultRegion));
            }
            catch (PhoneNumbers.NumberParseException e)
            {
                throw new NumberParseException(e);
            }
        }
    }
}
