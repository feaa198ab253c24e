using System;
using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions
{
  public class FileProtocolAddressUriRegex : Regex
  {
    private const string AddressPattern = "^(?<ProtocolName>[^:]+):\\/\\/(?<Key>.*[^\\/\\s$])(\\s?|\\/?)*$";

    public FileProtocolAddressUriRegex()
      : base(AddressPattern, RegexOptions.None, Regex.InfiniteMatchTimeout)
    {
    }

    public FileProtocolAddressUriRegex(TimeSpan matchTimeout)
      : base(AddressPattern, RegexOptions.None, matchTimeout)
    {
    }
  }
}
