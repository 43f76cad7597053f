/*
 * Reads a .pdf with PdfPig page by page. Each page's paragraphs are gathered into PdfLineInfo
 * items and written top to bottom under a page header, a heading set larger than the page's body
 * text standing after a blank line; the text is returned for the caller to save, while pictures
 * are written straight to the output folder. Any failure while reading becomes an unsuccessful
 * result carrying the exception message instead of being thrown.
 */
using CocatApp.Models;
using CocatApp.Utils;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.PageSegmenter;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;

namespace CocatApp.Extractors
{
    public class PdfExtractor : IContentExtractor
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
                using (var document = PdfDocument.Open(inputPath))
                {
                    // One counter across the file, advancing only on a save.
                    int globalImgIndex = 1;
                    foreach (var page in document.GetPages())
                    {
                        if (extractText)
                        {
                            sb.AppendLine($"--- Page {page.Number} ---");
                            AppendPageText(sb, page);
                        }

                        if (extractImages)
                        {
                            foreach (var image in page.GetImages())
                            {
                                // PdfPig cannot convert a DCT-encoded picture to PNG, but its raw
                                // bytes are already a JPEG file.
                                string ext = "png";
                                if (!image.TryGetPng(out var bytes))
                                {
                                    bytes = image.RawBytes.ToArray();
                                    ext = "jpg";
                                }
                                if (ImageFilter.IsValidImage(bytes))
                                {
                                    string savePath = Path.Combine(outDir, $"pdf_p{page.Number}_img_{globalImgIndex}.{ext}");
                                    File.WriteAllBytes(savePath, bytes);
                                    globalImgIndex++;
                                }
                            }
                        }
                    }
                }
                return Task.FromResult(new ExtractionResult { IsSuccess = true, Text = sb.ToString() });
            }
            catch (Exception ex)
            {
                return Task.FromResult(new ExtractionResult { IsSuccess = false, ErrorMessage = ex.Message });
            }
        }

        private static void AppendPageText(StringBuilder sb, Page page)
        {
            var words = NearestNeighbourWordExtractor.Instance.GetWords(page.Letters).ToList();
            if (words.Count == 0) return;

            // PDF coordinates grow upwards, so the highest Y is the top of the page.
            var paragraphs = DocstrumBoundingBoxes.Instance.GetBlocks(words)
                .Select(block => new PdfLineInfo
                {
                    Text = block.Text,
                    Y = block.BoundingBox.Top,
                    MaxFontSize = block.TextLines.SelectMany(line => line.Words).SelectMany(word => word.Letters).Max(letter => letter.PointSize)
                })
                .OrderByDescending(paragraph => paragraph.Y);

            // The body text is the size that most of the page's letters are set in.
            double bodyFontSize = page.Letters
                .GroupBy(letter => Math.Round(letter.PointSize, 1))
                .OrderByDescending(group => group.Count())
                .First().Key;

            foreach (var paragraph in paragraphs)
            {
                if (Math.Round(paragraph.MaxFontSize, 1) > bodyFontSize) sb.AppendLine();
                sb.AppendLine(paragraph.Text);
            }
        }
    }
}
