/*
 * Downloads a web page with HttpClient and parses it with HtmlAgilityPack. The page's visible
 * text, without script, style and noscript, is returned a line per block of text for the caller
 * to save, while each <img> is downloaded and written to the output folder. A page that cannot be
 * had becomes an unsuccessful result carrying the exception message instead of being thrown; a
 * picture that cannot be had is skipped.
 */
using CocatApp.Models;
using CocatApp.Utils;
using HtmlAgilityPack;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace CocatApp.Extractors
{
    public class WebExtractor : IContentExtractor
    {
        // One client for every run, since each new HttpClient holds its own connections.
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// The downloads are awaited, so the window stays responsive while they run.
        /// </summary>
        public async Task<ExtractionResult> ExtractAsync(string inputPath, ExtractionOptions options)
        {
            StringBuilder sb = new StringBuilder();
            string outDir = options.OutputDirectory;
            Directory.CreateDirectory(outDir);

            bool extractText = options.Mode == ExtractionMode.TextOnly || options.Mode == ExtractionMode.Both;
            bool extractImages = options.Mode == ExtractionMode.ImageOnly || options.Mode == ExtractionMode.Both;

            try
            {
                var pageUri = new Uri(inputPath);
                var doc = new HtmlDocument();
                doc.LoadHtml(await Client.GetStringAsync(pageUri));

                if (extractText)
                {
                    var root = doc.DocumentNode.SelectSingleNode("//body") ?? doc.DocumentNode;
                    foreach (var textNode in root.Descendants().OfType<HtmlTextNode>())
                    {
                        if (textNode.Ancestors().Any(node => node.Name is "script" or "style" or "noscript")) continue;
                        string line = Regex.Replace(HtmlEntity.DeEntitize(textNode.Text), @"\s+", " ").Trim();
                        if (line.Length > 0) sb.AppendLine(line);
                    }
                }

                if (extractImages)
                {
                    // The counter advances only on a save, so skipped pictures leave no gaps.
                    int imgIndex = 1;
                    foreach (var img in doc.DocumentNode.Descendants("img"))
                    {
                        string src = HtmlEntity.DeEntitize(img.GetAttributeValue("src", ""));
                        if (src.Length == 0 || !Uri.TryCreate(pageUri, src, out var imgUri) ||
                            (imgUri.Scheme != Uri.UriSchemeHttp && imgUri.Scheme != Uri.UriSchemeHttps))
                            continue;

                        byte[] bytes;
                        string? mediaType;
                        try
                        {
                            using (var response = await Client.GetAsync(imgUri))
                            {
                                response.EnsureSuccessStatusCode();
                                bytes = await response.Content.ReadAsByteArrayAsync();
                                mediaType = response.Content.Headers.ContentType?.MediaType;
                            }
                        }
                        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
                        {
                            continue;
                        }

                        // The address's extension names the format, else the content type does:
                        // image/png gives "png".
                        string ext = Path.GetExtension(imgUri.AbsolutePath).TrimStart('.').ToLower();
                        if (ext.Length == 0 && mediaType != null && mediaType.StartsWith("image/"))
                            ext = mediaType.Substring("image/".Length).Split('+')[0];
                        if (ext.Length == 0) ext = "jpg";

                        string savePath = Path.Combine(outDir, $"web_img_{imgIndex}.{ext}");
                        await File.WriteAllBytesAsync(savePath, bytes);
                        if (ImageFilter.IsValidImageFile(savePath)) imgIndex++;
                        else File.Delete(savePath);
                    }
                }
                return new ExtractionResult { IsSuccess = true, Text = sb.ToString() };
            }
            catch (Exception ex)
            {
                return new ExtractionResult { IsSuccess = false, ErrorMessage = ex.Message };
            }
        }
    }
}
