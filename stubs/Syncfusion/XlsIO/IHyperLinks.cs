// Stands in for IHyperLinks and IHyperLink of Syncfusion.XlsIO (see ExcelEngine.cs): the hyperlinks of a range, each
// with its address and shown text, as XlsxFile reads them from the sheet.
using System.Collections.Generic;

namespace Syncfusion.XlsIO
{
    public class IHyperLinks
    {
        private readonly IList<IHyperLink> _links;

        internal IHyperLinks(IList<IHyperLink> links)
        {
            _links = links;
        }

        public int Count => _links.Count;

        public IHyperLink this[int index] => _links[index];
    }

    public class IHyperLink
    {
        internal IHyperLink(string address, string textToDisplay)
        {
            Address = address;
            TextToDisplay = textToDisplay;
        }

        public string Address { get; set; }

        public string TextToDisplay { get; set; }
    }
}
