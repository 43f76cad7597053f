/*
 * Reads a .docx with DocumentFormat.OpenXml. The body's paragraphs, those inside tables too, are
 * gathered in document order and returned for the caller to save, while the main document's
 * pictures are written straight to the output folder. Any failure while reading becomes an
 * unsuccessful result carrying the exception message instead of being thrown.
 */
using CocatApp.Models;
using CocatApp.Utils;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace CocatApp.Extractors
{
    public class WordExtractor : IContentExtractor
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
                using (var doc = WordprocessingDocument.Open(inputPath, false))
                {
                    var mainPart = doc.MainDocumentPart;
                    var body = mainPart?.Document?.Body;
                    if (extractText && body != null)
                    {
                        // Descendants walks into tables, so cell paragraphs keep their place in
                        // the document's order.
                        foreach (var paragraph in body.Descendants<Paragraph>())
                        {
                            if (!string.IsNullOrWhiteSpace(paragraph.InnerText))
                            {
                                sb.AppendLine(paragraph.InnerText);
                            }
                        }
                    }

                    if (extractImages && mainPart != null)
                    {
                        // The counter advances only on a save, so skipped small pictures leave no
                        // gaps.
                        int imgIndex = 1;
                        foreach (var imagePart in mainPart.ImageParts)
                        {
                            if (SaveImagePart(imagePart, outDir, $"word_img_{imgIndex}")) imgIndex++;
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

        /// <summary>
        /// Writes the part as name plus its own extension (media/image1.png gives "png") when
        /// ImageFilter accepts its bytes. PowerPointExtractor saves its slides' pictures this way too.
        /// </summary>
        internal static bool SaveImagePart(ImagePart imagePart, string outDir, string name)
        {
            using (var stream = imagePart.GetStream())
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                byte[] bytes = ms.ToArray();
                if (!ImageFilter.IsValidImage(bytes)) return false;

                string ext = Path.GetExtension(imagePart.Uri.OriginalString).TrimStart('.').ToLower();
                if (string.IsNullOrEmpty(ext)) ext = "png";
                File.WriteAllBytes(Path.Combine(outDir, $"{name}.{ext}"), bytes);
                return true;
            }
        }
    }
}
