using Evvitor.Base.Framework.FrameworkServices;

namespace Evvitor.Base.Framework.Services.OpenAiService.Models
{
    /// <summary>
    /// This class represents a request model for summarizing text.
    /// </summary>
    /// <remarks>This class is used as a request model for summarizing text by providing the text to be
    /// summarized and the current data culture.</remarks>
    public sealed class SummarizeTextRequest
    {
        public SummarizeTextRequest(string text)
        {
            // Culture is taken at construction, and the private setters keep both values from
            // changing afterwards.
            Culture = ExternalServices.GetDataCulture().Name;
            Text = text;
        }

        public string Culture { get; private set;  }

        public string Text { get; private set; }
    }
}
