/*
 * Reads a .pptx with DocumentFormat.OpenXml slide by slide, in the order of the presentation's
 * slide id list. Each slide's text paragraphs (titles, text boxes, table cells) follow a slide
 * header and are returned for the caller to save, while the slides' pictures are written straight
 * to the output folder. Any failure while reading becomes an unsuccessful result carrying the
 * exception message instead of being thrown.
 */
using CocatApp.Models;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Drawing = DocumentFormat.OpenXml.Drawing;

namespace CocatApp.Extractors
{
    public class PowerPointExtractor : IContentExtractor
    {
        /// <summary>
        /// All work runs on the calling thread, and an already-completed task is returned.
        /// </summary>
        public Task<ExtractionResult> ExtractAsync(string inputPath, ExtractionOptions options)
        {
            StringBuilder sb = new StringBuilder();
            string outDir = options.OutputDirectory;
            Directory.CreateDirectory(outDir);

            bool extractText = options.Mode == ExtractionMode.TextOnly || options.Mode == ExtractionMode.Both;
            bool extractImages = options.Mode == ExtractionMode.ImageOnly || options.Mode == ExtractionMode.Both;

            try
            {
                using (var deck = PresentationDocument.Open(inputPath, false))
                {
                    var presentationPart = deck.PresentationPart;
                    var slideIds = presentationPart?.Presentation?.SlideIdList?.Elements<SlideId>() ?? Enumerable.Empty<SlideId>();
                    // One counter across the deck, as Excel's globalImgIndex, advancing only on a save.
                    int globalImgIndex = 1;
                    int slideNumber = 1;
                    foreach (var slideId in slideIds)
                    {
                        var slidePart = (SlidePart)presentationPart!.GetPartById(slideId.RelationshipId!.Value!);
                        if (extractText)
                        {
                            sb.AppendLine($"--- Slide {slideNumber} ---");
                            // Shapes and table cells both hold their text in DrawingML paragraphs.
                            foreach (var paragraph in slidePart.Slide.Descendants<Drawing.Paragraph>())
                            {
                                if (!string.IsNullOrWhiteSpace(paragraph.InnerText))
                                {
                                    sb.AppendLine(paragraph.InnerText);
                                }
                            }
                        }

                        if (extractImages)
                        {
                            foreach (var imagePart in slidePart.ImageParts)
                            {
                                if (WordExtractor.SaveImagePart(imagePart, outDir, $"pptx_slide{slideNumber}_img_{globalImgIndex}")) globalImgIndex++;
                            }
                        }
                        slideNumber++;
                    }
                }
                return Task.FromResult(new ExtractionResult { IsSuccess = true, Text = sb.ToString() });
            }
            catch (Exception ex)
            {
                return Task.FromResult(new ExtractionResult { IsSuccess = false, ErrorMessage = ex.Message });
            }
        }
    }
}
