/*
 * Reads an .xlsx workbook with ClosedXML sheet by sheet. Cell text is gathered into one builder
 * and returned for the caller to save, while pictures are written straight to the output folder.
 * Any failure while reading becomes an unsuccessful result carrying the exception message instead
 * of being thrown.
 */
using CocatApp.Models;
using CocatApp.Utils;
using ClosedXML.Excel;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace CocatApp.Extractors
{
    public class ExcelExtractor : IContentExtractor
    {
        /// <summary>
        /// All work runs on the calling thread, and an already-completed task is returned.
        /// </summary>
        public Task<ExtractionResult> ExtractAsync(string inputPath, ExtractionOptions options)
        {
            StringBuilder sb = new StringBuilder();
            string outDir = options.OutputDirectory;
            // This call is outside the try, so a failure here propagates to the caller, where
            // MainViewModel's catch reports it.
            Directory.CreateDirectory(outDir);

            bool extractText = options.Mode == ExtractionMode.TextOnly || options.Mode == ExtractionMode.Both;
            bool extractImages = options.Mode == ExtractionMode.ImageOnly || options.Mode == ExtractionMode.Both;

            try
            {
                using (var workbook = new XLWorkbook(inputPath))
                {
                    // One counter is shared across all sheets so image numbers don't restart for
                    // each sheet. It advances only when an image is saved, so skipped small
                    // pictures leave no gaps.
                    int globalImgIndex = 1;
                    foreach (var sheet in workbook.Worksheets)
                    {
                        if (extractText)
                        {
                            // The header is written for every sheet, even one with no used rows.
                            sb.AppendLine($"--- Sheet: {sheet.Name} ---");
                            foreach (var row in sheet.RowsUsed())
                            {
                                var rowTextBuilder = new StringBuilder();
                                foreach (var cell in row.CellsUsed())
                                {
                                    // The formatted string is the cell's displayed value, with its
                                    // number or date format applied.
                                    var val = cell.GetFormattedString();
                                    if (!string.IsNullOrWhiteSpace(val))
                                    {
                                        // Blank cells are skipped rather than padded, so columns
                                        // do not stay aligned: A1="x" and C1="y" give "x\ty".
                                        // TrimEnd below removes the trailing tab.
                                        rowTextBuilder.Append(val).Append("\t");
                                    }
                                }
                                if (rowTextBuilder.Length > 0)
                                {
                                    sb.AppendLine(rowTextBuilder.ToString().TrimEnd());
                                }
                            }
                        }

                        if (extractImages)
                        {
                            foreach (var pic in sheet.Pictures)
                            {
                                using (var ms = pic.ImageStream)
                                {
                                    byte[] bytes = ms.ToArray();
                                    if (ImageFilter.IsValidImage(bytes))
                                    {
                                        // The picture format's enum name, lowercased, becomes the
                                        // file extension, so Png gives "png".
                                        string ext = pic.Format.ToString().ToLower();
                                        if (string.IsNullOrEmpty(ext) || ext == "unknown") ext = "png";
                                        
                                        // Excel allows < > " | in sheet names, which Windows forbids in file names.
                                        string safeSheetName = string.Join("_", sheet.Name.Split(Path.GetInvalidFileNameChars()));
                                        string savePath = Path.Combine(outDir, $"excel_{safeSheetName}_img_{globalImgIndex}.{ext}");
                                        File.WriteAllBytes(savePath, bytes);
                                        globalImgIndex++;
                                    }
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
    }
}
