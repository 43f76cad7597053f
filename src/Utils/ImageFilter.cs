/*
 * Rejects images below a fixed byte size to skip icons and decorations. One check works on bytes
 * in memory and the other on a file already on disk.
 */
using System.IO;

namespace CocatApp.Utils
{
    public static class ImageFilter
    {
        // アイコンやボタン、装飾画像を弾くための最小サイズ（約 3KB）
        private const long MinFileSizeBytes = 3000;

        public static bool IsValidImage(byte[] imageBytes)
        {
            if (imageBytes == null || imageBytes.Length < MinFileSizeBytes)
                return false;

            return true;
        }

        public static bool IsValidImageFile(string filePath)
        {
            if (!File.Exists(filePath)) return false;

            return new FileInfo(filePath).Length >= MinFileSizeBytes;
        }
    }
}
