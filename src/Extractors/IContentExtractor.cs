/*
 * The contract MainViewModel picks an extractor by: read one input, a file path or a web address,
 * save its pictures to the output folder and return its text for the caller to save.
 */
using CocatApp.Models;
using System.Threading.Tasks;

namespace CocatApp.Extractors
{
    public interface IContentExtractor
    {
        Task<ExtractionResult> ExtractAsync(string inputPath, ExtractionOptions options);
    }
}
