/*
 * Decides whether a photo or video file carries a usable position. HasGpsInfo filters by extension
 * first, then reads the file through ExifClass and applies TryGetPosition's rules; any failure
 * counts as no GPS.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace MapPhotoExplorer.Helpers
{
    /// <summary>
    /// GPS 情報の有無の判定（ExifClass が読む値で判定するので、地図・一覧・詳細が一致する）
    /// </summary>
    public static class ExifGpsChecker
    {
        /// <summary>ExifClass が読む写真の拡張子</summary>
        private static readonly HashSet<string> PhotoExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".heic", ".heif"
        };

        /// <summary>写真または動画として GPS 情報を読める拡張子かどうか</summary>
        public static bool IsSupportedMediaExtension(string? filePath)
        {
            // A null path becomes empty; its extension is empty and matches neither list.
            string extension = Path.GetExtension(filePath ?? string.Empty);
            return PhotoExtensions.Contains(extension) || VideoFileHelper.IsVideoExtension(extension);
        }

        /// <summary>ファイルが使える位置情報を持つかどうか</summary>
        public static bool HasGpsInfo(string filePath)
        {
            try
            {
                // The && keeps ExifClass from opening files with other extensions.
                return IsSupportedMediaExtension(filePath) && TryGetPosition(new ExifClass(filePath), out _, out _);
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"GPS check failed for {filePath}: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// The position as the map takes it: both values present and readable, inside the valid
        /// range, and not exactly (0, 0), which marks a missing fix.
        /// </summary>
        internal static bool TryGetPosition(ExifClass exif, out double latitude, out double longitude)
        {
            // The chain may skip the longitude parse, so this value is set first; an out parameter
            // must be assigned on every path.
            longitude = 0;
            // Examples: "0" and "0" fail the (0, 0) check; "91" and "10" fail the range check;
            // "35.6" and "139.7" pass.
            return double.TryParse(exif.Latitude, NumberStyles.Float, CultureInfo.InvariantCulture, out latitude)
                && double.TryParse(exif.Longitude, NumberStyles.Float, CultureInfo.InvariantCulture, out longitude)
                && !(latitude == 0 && longitude == 0)
                && latitude >= -90 && latitude <= 90
                && longitude >= -180 && longitude <= 180;
        }
    }
}
