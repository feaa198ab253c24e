// Stands in for PhoneNumber of the older libphonenumber C# port (namespace libphonenumber), which no
// registry serves: formats through the PhoneNumbers API of the libphonenumber-csharp package.
namespace libphonenumber
{
    public class PhoneNumber
    {
        private readonly PhoneNumbers.PhoneNumber _number;

        internal PhoneNumber(PhoneNumbers.PhoneNumber number)
        {
            _number = number;
        }

        public string Format(PhoneNumberUtil.PhoneNumberFormat format)
        {
            return PhoneNumbers.PhoneNumberUtil.GetInstance().Format(_number, (PhoneNumbers.PhoneNumberFormat)format);
        }
    }
}
