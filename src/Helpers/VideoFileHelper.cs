using System;
using System.Collections.Generic;
using System.IO;

namespace MapPhotoExplorer.Helpers
{
    /// <summary>
    /// 動画ファイルの判定と、一覧の列に表示する動画メタデータ
    /// </summary>
    public static class VideoFileHelper
    {
        /// <summary>動画として扱う拡張子（小文字、ドット付き）</summary>
        private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".mp4", ".mov", ".m4v", ".3gp", ".3g2", ".avi", ".wmv", ".mkv", ".mts", ".m2ts"
        };

        /// <summary>
        /// The metadata shown in the photo columns of the file list, for a video or a photo.
        /// Latitude and Longitude are signed decimal degrees and only meaningful when HasGpsInfo.
        /// </summary>
        public record VideoMetadata(
            bool HasGpsInfo,
            double Latitude,
            double Longitude,
            DateTime? RecordingDateTime,
            string Address,
            string FileName,
            string Title,
            string Direction);

        /// <summary>拡張子（".mp4" など）が動画かどうか</summary>
        public static bool IsVideoExtension(string? extension)
            => !string.IsNullOrEmpty(extension) && VideoExtensions.Contains(extension);

        /// <summary>ファイルパスの拡張子が動画かどうか</summary>
        public static bool IsVideoFile(string? filePath)
            => !string.IsNullOrEmpty(filePath) && IsVideoExtension(Path.GetExtension(filePath));
    }
}
