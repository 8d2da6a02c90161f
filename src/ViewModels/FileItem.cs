/*
 * Holds one list row's state and raises PropertyChanged for WPF bindings. Most setters go through
 * Set, which does nothing for an equal value and otherwise also announces the display properties
 * computed from that field, so those getters are worked out again on each read. Setting ExifInfo
 * pushes its position and address into Latitude, Longitude and Address, which in turn announce
 * their display columns. The auto-properties such as FullPath, Size, Modified and IsDirectory
 * raise no notification, so later changes to them do not reach the bound view.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows.Media;

namespace MapPhotoExplorer.ViewModels
{
    /// <summary>
    /// ファイル一覧の 1 行（ファイルまたはフォルダ）。
    /// The *Display properties are the detail-view columns and the CSV export; each is "" while
    /// its value is not known.
    /// </summary>
    public class FileItem : INotifyPropertyChanged
    {
        private string _name = string.Empty;
        private ImageSource? _icon;
        private ImageSource? _thumbnail;
        private bool _hasGpsInfo;
        private string _markerNumber = string.Empty;
        private string _latitude = string.Empty;
        private string _longitude = string.Empty;
        private string _address = string.Empty;
        private ExifInfo? _exifInfo;
        private int _imageWidth;
        private int _imageHeight;
        private double _horizontalResolution;
        private double _verticalResolution;
        private bool _isInEditMode;

        public event PropertyChangedEventHandler? PropertyChanged;

        public void OnPropertyChanged(string propertyName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Equality is checked with object.Equals; for example setting Latitude to a new string
        /// raises Latitude and then LatitudeDisplay, while setting the same string raises nothing.
        /// </summary>
        private void Set<T>(ref T field, T value, string propertyName, params string[] alsoChanged)
        {
            if (Equals(field, value)) return;
            field = value;
            OnPropertyChanged(propertyName);
            foreach (string name in alsoChanged)
            {
                OnPropertyChanged(name);
            }
        }

        public string Name
        {
            get => _name;
            set => Set(ref _name, value, nameof(Name), nameof(LocalizedName));
        }

        /// <summary>
        /// FullPath raises no notification, yet LocalizedType and IsVideo read it on every access.
        /// </summary>
        public string FullPath { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string Size { get; set; } = string.Empty;

        /// <summary>ファイルサイズ（バイト）。負の値は未取得</summary>
        public long SizeBytes { get; set; } = -1;

        public DateTime Modified { get; set; }
        /// <summary>
        /// LocalizedName, LocalizedType and IsVideo depend on IsDirectory, but no change of it is
        /// announced.
        /// </summary>
        public bool IsDirectory { get; set; }
        public bool IsHidden { get; set; }
        public FileAttributes Attributes { get; set; }

        public ImageSource? Icon
        {
            get => _icon;
            set => Set(ref _icon, value, nameof(Icon), nameof(DisplayImage));
        }

        public ImageSource? Thumbnail
        {
            get => _thumbnail;
            set => Set(ref _thumbnail, value, nameof(Thumbnail), nameof(DisplayImage));
        }

        public bool HasGpsInfo
        {
            get => _hasGpsInfo;
            set => Set(ref _hasGpsInfo, value, nameof(HasGpsInfo));
        }

        /// <summary>地図上のマーカー番号（丸数字）</summary>
        public string MarkerNumber
        {
            get => _markerNumber;
            set => Set(ref _markerNumber, value, nameof(MarkerNumber));
        }

        /// <summary>緯度（インバリアントカルチャの 10 進表記）</summary>
        public string Latitude
        {
            get => _latitude;
            set => Set(ref _latitude, value, nameof(Latitude), nameof(LatitudeDisplay));
        }

        /// <summary>経度（インバリアントカルチャの 10 進表記）</summary>
        public string Longitude
        {
            get => _longitude;
            set => Set(ref _longitude, value, nameof(Longitude), nameof(LongitudeDisplay));
        }

        public string Address
        {
            get => _address;
            set => Set(ref _address, value, nameof(Address), nameof(AddressDisplay));
        }

        /// <summary>写真列のメタデータ。設定すると位置・住所と各列の表示が更新される</summary>
        public ExifInfo? ExifInfo
        {
            get => _exifInfo;
            // Unlike the other setters this one does not compare values, so the four notifications
            // below are raised even when the same object is set again.
            set
            {
                _exifInfo = value;
                // A null value only clears ExifInfo; Latitude, Longitude and Address keep what
                // they held before.
                if (value != null)
                {
                    // F6 with the invariant culture always gives six decimals and a dot, e.g.
                    // -22.9519 becomes "-22.951900"; without GPS both become "".
                    Latitude = value.HasGpsInfo ? value.Latitude.ToString("F6", CultureInfo.InvariantCulture) : string.Empty;
                    Longitude = value.HasGpsInfo ? value.Longitude.ToString("F6", CultureInfo.InvariantCulture) : string.Empty;
                    // An empty Address in the metadata does not overwrite an address already in
                    // the row.
                    if (!string.IsNullOrEmpty(value.Address))
                    {
                        Address = value.Address;
                    }
                }
                // These three getters read ExifInfo directly, so they are announced here rather
                // than through Set.
                OnPropertyChanged(nameof(ExifInfo));
                OnPropertyChanged(nameof(PhotoTakenDateDisplay));
                OnPropertyChanged(nameof(TitleDisplay));
                OnPropertyChanged(nameof(PhotoDirectionDisplay));
            }
        }

        public int ImageWidth
        {
            get => _imageWidth;
            set => Set(ref _imageWidth, value, nameof(ImageWidth), nameof(ImageWidthDisplay));
        }

        public int ImageHeight
        {
            get => _imageHeight;
            set => Set(ref _imageHeight, value, nameof(ImageHeight), nameof(ImageHeightDisplay));
        }

        public double HorizontalResolution
        {
            get => _horizontalResolution;
            set => Set(ref _horizontalResolution, value, nameof(HorizontalResolution), nameof(ImageHResolutionDisplay));
        }

        public double VerticalResolution
        {
            get => _verticalResolution;
            set => Set(ref _verticalResolution, value, nameof(VerticalResolution), nameof(ImageVResolutionDisplay));
        }

        /// <summary>名前の変更中（名前欄がテキストボックスになる）</summary>
        public bool IsInEditMode
        {
            get => _isInEditMode;
            set => Set(ref _isInEditMode, value, nameof(IsInEditMode));
        }

        // ── バインディング用の表示プロパティ ──

        /// <summary>表示名（フォルダ名は既知フォルダの表示名に置き換える）</summary>
        public string LocalizedName => IsDirectory ? LocalizationHelper.GetCommonFolderDisplayName(Name) : Name;

        /// <summary>
        /// The type name comes from the extension of FullPath, not from Name.
        /// </summary>
        public string LocalizedType => IsDirectory
            ? LocalizationHelper.UI.Folder
            : LocalizationHelper.GetFileTypeDisplayName(Path.GetExtension(FullPath));

        public string LocalizedModifiedString => LocalizationHelper.FormatDateTime(Modified);

        /// <summary>隠しファイルは薄く表示する</summary>
        public double TextOpacity => IsHidden ? 0.5 : 1.0;

        /// <summary>サムネイルがあればサムネイル、なければアイコン</summary>
        public ImageSource? DisplayImage => Thumbnail ?? Icon;

        public bool IsVideo => !IsDirectory && VideoFileHelper.IsVideoFile(FullPath);

        /// <summary>
        /// Zero or negative sizes are shown as "", the same as an unknown value.
        /// </summary>
        public string ImageWidthDisplay => ImageWidth > 0 ? ImageWidth.ToString(CultureInfo.CurrentCulture) : string.Empty;

        public string ImageHeightDisplay => ImageHeight > 0 ? ImageHeight.ToString(CultureInfo.CurrentCulture) : string.Empty;

        /// <summary>
        /// "0.##" drops trailing zeros and rounds to two places: 72 gives "72", 96.5 gives "96.5",
        /// 299.999 gives "300"; the decimal separator follows the current culture.
        /// </summary>
        public string ImageHResolutionDisplay => HorizontalResolution > 0 ? HorizontalResolution.ToString("0.##", CultureInfo.CurrentCulture) : string.Empty;

        public string ImageVResolutionDisplay => VerticalResolution > 0 ? VerticalResolution.ToString("0.##", CultureInfo.CurrentCulture) : string.Empty;

        /// <summary>撮影日時（"yyyy:MM:dd HH:mm:ss" を "yyyy/MM/dd HH:mm:ss" で表示）</summary>
        public string PhotoTakenDateDisplay
        {
            get
            {
                string text = ExifInfo?.PhotoTakenDate ?? string.Empty;
                // An Exif date such as "2019:12:31 23:59:58" is shown as "2019/12/31 23:59:58";
                // the invariant culture keeps the Gregorian calendar whatever the user's format,
                // and text not in that form is shown unchanged.
                return DateTime.TryParseExact(text, "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date)
                    ? date.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture)
                    : text;
            }
        }

        /// <summary>
        /// Latitude is already formatted when it is set, so the display column passes it through.
        /// </summary>
        public string LatitudeDisplay => Latitude;

        public string LongitudeDisplay => Longitude;

        public string AddressDisplay => Address;

        public string TitleDisplay => ExifInfo?.Title ?? string.Empty;

        /// <summary>撮影方向（度）</summary>
        public string PhotoDirectionDisplay
        {
            get
            {
                string text = ExifInfo?.Direction ?? string.Empty;
                // A numeric direction such as "123.456" is shown as "123.46°"; anything that does
                // not parse, including "", is shown as it is.
                return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double degrees)
                    ? degrees.ToString("0.##", CultureInfo.InvariantCulture) + "°"
                    : text;
            }
        }
    }
}
