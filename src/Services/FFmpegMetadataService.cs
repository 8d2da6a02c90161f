using System;
using System.IO;

namespace MapPhotoExplorer.Services
{
    /// <summary>
    /// 一覧の写真列用メタデータの取得（写真）。
    /// MainWindow hands it every file of the list that is not a video; it returns the values
    /// ExifClass reads, so the list columns agree with the map and the details panel.
    /// </summary>
    public class FFmpegMetadataService
    {
        public VideoFileHelper.VideoMetadata GetMetadata(string filePath)
        {
            var exif = new ExifClass(filePath);
            bool hasGps = ExifGpsChecker.TryGetPosition(exif, out double latitude, out double longitude);
            return new VideoFileHelper.VideoMetadata(
                HasGpsInfo: hasGps,
                Latitude: hasGps ? latitude : 0,
                Longitude: hasGps ? longitude : 0,
                RecordingDateTime: exif.DateTaken != default ? exif.DateTaken : null,
                Address: string.Empty,
                FileName: Path.GetFileName(filePath),
                Title: exif.Title,
                Direction: exif.Direction);
        }
    }
}
