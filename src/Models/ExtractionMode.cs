/*
 * What a run extracts, chosen by the window's radio buttons: the text, the pictures, or both.
 */
namespace CocatApp.Models
{
    public enum ExtractionMode
    {
        TextOnly,
        ImageOnly,
        Both
    }
}
