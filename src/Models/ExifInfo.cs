/*
 * Holds one file's photo metadata for the list columns as plain settable properties; the date,
 * address, title and direction start as empty strings rather than null, so an unset value shows as
 * a blank.
 */
namespace MapPhotoExplorer.Models
{
    /// <summary>
    /// 一覧の写真列（撮影日時・緯度経度・住所・タイトル・撮影方向）に表示するメタデータ
    /// </summary>
    public class ExifInfo
    {
        public bool HasGpsInfo { get; set; }

        /// <summary>符号付き 10 進の緯度（HasGpsInfo のときのみ有効）</summary>
        public double Latitude { get; set; }

        /// <summary>符号付き 10 進の経度（HasGpsInfo のときのみ有効）</summary>
        public double Longitude { get; set; }

        /// <summary>"yyyy:MM:dd HH:mm:ss" 形式の撮影日時、なければ ""</summary>
        public string PhotoTakenDate { get; set; } = string.Empty;

        public string Address { get; set; } = string.Empty;

        public string Title { get; set; } = string.Empty;

        public string Direction { get; set; } = string.Empty;
    }
}
