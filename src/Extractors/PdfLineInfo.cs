/*
 * Holds one piece of PDF text together with its vertical position Y and the largest font size
 * found in it.
 */
namespace CocatApp.Extractors
{
    // 段落の文字列とフォントサイズを保持するための内部クラス
    public class PdfLineInfo
    {
        public string Text { get; set; } = string.Empty;
        public double Y { get; set; }
        public double MaxFontSize { get; set; }
    }
}
