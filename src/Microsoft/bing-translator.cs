/*
 * Plain data holders, each carrying one string property for translation results.
 */
namespace Microsoft {
    public class DetectedLanguage {
        public string Code { get; set; }
    }

    public class Language {
        public string Code { get; set; }
    }

    public class Translation {
        public string Text { get; set; }
    }
}
