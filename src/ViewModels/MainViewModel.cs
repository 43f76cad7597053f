/*
 * Holds the window's bindable state and runs one extraction at a time. ProcessInputAsync chooses
 * an extractor from the input: any http or https address goes to the web extractor, and anything
 * else is matched by its file extension. It passes the extractor the selected mode and output
 * folder, then saves any returned text as a timestamped .txt named by GenerateBaseFileName. Image
 * saving is left to the extractor. Every setter raises PropertyChanged so bound controls refresh.
 */
using CocatApp.Extractors;
using CocatApp.Models;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace CocatApp.ViewModels
{
    public class MainViewModel : INotifyPropertyChanged
    {
        private bool _isProcessing;
        public bool IsProcessing
        {
            get => _isProcessing;
            // Notifies on every assignment, even when the value is unchanged.
            set { _isProcessing = value; OnPropertyChanged(); }
        }

        private string _statusMessage = "準備完了";
        public string StatusMessage
        {
            get => _statusMessage;
            set { _statusMessage = value; OnPropertyChanged(); }
        }

        private string _outputDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "COCAT-FGX_Output");
        public string OutputDirectory
        {
            get => _outputDirectory;
            set { _outputDirectory = value; OnPropertyChanged(); }
        }

        private ExtractionMode _selectedMode = ExtractionMode.Both;
        public ExtractionMode SelectedMode
        {
            get => _selectedMode;
            set { _selectedMode = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// The three Is*Mode setters ignore false, so unchecking one radio button cannot change the
        /// mode. Only the newly checked button's true value sets SelectedMode.
        /// </summary>
        public bool IsTextOnlyMode
        {
            get => SelectedMode == ExtractionMode.TextOnly;
            set { if (value) SelectedMode = ExtractionMode.TextOnly; }
        }
        public bool IsImageOnlyMode
        {
            get => SelectedMode == ExtractionMode.ImageOnly;
            set { if (value) SelectedMode = ExtractionMode.ImageOnly; }
        }
        public bool IsBothMode
        {
            get => SelectedMode == ExtractionMode.Both;
            set { if (value) SelectedMode = ExtractionMode.Both; }
        }

        public async Task ProcessInputAsync(string inputTarget)
        {
            // A second drop while a run is in progress returns at once, leaving the status
            // untouched. The check and the set both happen on the UI thread before the first
            // await.
            if (IsProcessing) return;
            IsProcessing = true;
            StatusMessage = "処理中...";

            try
            {
                // A blank folder setting falls back to the same Desktop subfolder used as the
                // initial default.
                string targetDir = string.IsNullOrWhiteSpace(OutputDirectory)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "COCAT-FGX_Output")
                    : OutputDirectory;

                // This does nothing if the folder exists and creates any missing parent folders.
                Directory.CreateDirectory(targetDir);

                var options = new ExtractionOptions
                {
                    Mode = SelectedMode,
                    OutputDirectory = targetDir
                };

                IContentExtractor? extractor = GetExtractor(inputTarget);
                if (extractor == null)
                {
                    StatusMessage = "未対応のファイル形式またはURLです。";
                    // Returning inside try still runs finally, so IsProcessing is reset.
                    return;
                }

                var result = await extractor.ExtractAsync(inputTarget, options);

                if (result.IsSuccess)
                {
                    // テキスト出力が含まれる場合はテキストファイルとして保存
                    if (options.Mode == ExtractionMode.TextOnly || options.Mode == ExtractionMode.Both)
                    {
                        // Text that is empty or whitespace produces no file, but the run is still
                        // reported as complete.
                        if (!string.IsNullOrWhiteSpace(result.Text))
                        {
                            string baseFileName = GenerateBaseFileName(inputTarget);
                            // The timestamp has one-second resolution. Two runs on the same source
                            // within one second get the same name, for example
                            // report_yyyyMMdd_HHmmss.txt, and WriteAllText overwrites the first
                            // file.
                            string timestamp = System.DateTime.Now.ToString("yyyyMMdd_HHmmss");
                            string fileName = $"{baseFileName}_{timestamp}.txt";
                            string textPath = Path.Combine(targetDir, fileName);
                            File.WriteAllText(textPath, result.Text);
                        }
                    }
                    StatusMessage = $"抽出が完了しました！\n保存先: {targetDir}";
                }
                else
                {
                    StatusMessage = $"エラーが発生しました:\n{result.ErrorMessage}";
                }
            }
            catch (Exception ex)
            {
                // This catches failures outside the extractor's own handling, such as
                // CreateDirectory on an unusable path or a failed text write.
                StatusMessage = $"予期せぬエラー:\n{ex.Message}";
            }
            finally
            {
                IsProcessing = false;
            }
        }

        /// <summary>
        /// 抽出対象のURLやファイルパスから、ファイル名として安全かつ識別可能な
        /// 文字列を生成する。
        /// 例:
        ///   https://www.pixiv.net/artworks/999  → "pixiv_999"
        ///   https://example.com/article/-/9000  → "example.com_9000"
        ///   任意のパス                          → ファイル名部分（拡張子なし）
        /// </summary>
        private string GenerateBaseFileName(string inputTarget)
        {
            // This default remains only when neither branch below produces a non-blank name.
            string baseFileName = "extracted_text";

            // URLの場合
            if (Uri.TryCreate(inputTarget, UriKind.Absolute, out var uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                // pixiv の場合: /artworks/IDNumber や illust_id=IDNumber を抜き出す
                var pixivMatch = System.Text.RegularExpressions.Regex.Match(
                    inputTarget, @"pixiv\.net/(?:(?:en/)?artworks/|member_illust\.php\?.*illust_id=)(\d+)");
                // Group 1 holds the digits after /artworks/ or /en/artworks/, or those after
                // illust_id= in a member_illust.php query.
                if (pixivMatch.Success)
                {
                    baseFileName = $"pixiv_{pixivMatch.Groups[1].Value}";
                }
                else
                {
                    // 一般Webサイト: ドメイン名 + 末尾のセグメントIDを組み合わせる
                    // 例: https://example.com/article/-/9000 → example.com_9000
                    string domain = uri.Host.Replace("www.", "");
                    string lastSegment = uri.Segments.LastOrDefault()?.Trim('/') ?? "";
                    if (!string.IsNullOrWhiteSpace(lastSegment))
                    {
                        baseFileName = $"{domain}_{lastSegment}";
                    }
                    else
                    {
                        baseFileName = domain;
                    }
                }
            }
            else
            {
                // ローカルファイルパスの場合: ファイル名部分を取り出す
                string fileNameOnly = Path.GetFileNameWithoutExtension(inputTarget);
                // For C:\docs\report.docx this gives "report".
                if (!string.IsNullOrWhiteSpace(fileNameOnly))
                    baseFileName = fileNameOnly;
            }

            // Windowsのファイル名に使えない文字をアンダースコアに置き換え
            string invalidChars = new string(Path.GetInvalidFileNameChars());
            // Every character that Windows forbids in file names becomes one underscore. Escaping
            // keeps characters such as * ? | and \ literal inside the character class.
            return System.Text.RegularExpressions.Regex.Replace(
                baseFileName, $"[{System.Text.RegularExpressions.Regex.Escape(invalidChars)}]", "_");
        }

        private IContentExtractor? GetExtractor(string target)
        {
            // WebページURLか判定（http/https始まり）
            if (Uri.TryCreate(target, UriKind.Absolute, out var uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                // The URL check comes first, so an http address ending in .pdf still goes to the
                // web extractor.
                return new WebExtractor();
            }

            // ファイル拡張子判定
            string ext = Path.GetExtension(target).ToLower();
            return ext switch
            {
                ".docx" => new WordExtractor(),
                ".xlsx" => new ExcelExtractor(),
                ".pptx" => new PowerPointExtractor(),
                ".pdf" => new PdfExtractor(),
                _ => null
            };
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // CallerMemberName fills in the name of the property whose setter called this method.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
