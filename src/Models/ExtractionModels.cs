/*
 * Carry data between the view model and the extractors: the options give the mode and output
 * folder, and the result returns text, image paths and a success flag with an error message.
 */
using System.Collections.Generic;

namespace CocatApp.Models
{
    public class ExtractionOptions
    {
        public ExtractionMode Mode { get; set; } = ExtractionMode.Both;
        public string OutputDirectory { get; set; } = string.Empty;
    }

    public class ExtractionResult
    {
        public string Text { get; set; } = string.Empty;
        public List<string> SavedImagePaths { get; set; } = new List<string>();
        public bool IsSuccess { get; set; } = true;
        public string ErrorMessage { get; set; } = string.Empty;
    }
}
