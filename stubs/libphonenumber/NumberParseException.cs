// Stands in for NumberParseException of the older libphonenumber C# port (namespace libphonenumber), which
// no registry serves: carries the parse error of the libphonenumber-csharp package.
using System;

namespace libphonenumber
{
    public class NumberParseException : Exception
    {
        internal NumberParseException(PhoneNumbers.NumberParseException inner) : base(inner.Message, inner)
        {
        }
    }
}
