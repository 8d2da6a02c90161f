/*
 * Builds the map view from the current file-list selection and prepares the window once it has
 * loaded. On load, the handler applies menu and view settings, shows or collapses the details
 * panel and initializes WebView2. It then opens the startup paths, or falls back to the last
 * folder. UpdateMapWithCurrentFilesAsync reads EXIF data from each selected media file and keeps
 * only those with usable coordinates as GpsData records of display-ready strings. It numbers their
 * list markers and passes the list to ShowGpsOnMap, or calls ShowNoGpsMessage when nothing
 * qualifies. LoadOsmLocationForCoordinatesAsync looks up an address for one coordinate pair and
 * hands the text to the map host's location cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using WpfListBox = System.Windows.Controls.ListBox;

namespace MapPhotoExplorer
{
    public partial class MainWindow : Window
    {
        public partial class GpsData
        {
            /// <summary>
            /// Each property starts as an empty string, so a record built without a value holds ""
            /// rather than null. The map update below fills these with preformatted text, not raw
            /// numbers.
            /// </summary>
            public string FileName { get; set; } = string.Empty;

            public string FilePath { get; set; } = string.Empty;
            public string ThumbnailUrl { get; set; } = string.Empty;
            /// <summary>
            /// DateTime, Altitude and FileSize are set to "-" by the map update when the value is
            /// missing, while most other text fields fall back to "".
            /// </summary>
            public string DateTime { get; set; } = string.Empty;
            public string Altitude { get; set; } = string.Empty;
            public string FileSize { get; set; } = string.Empty;
            public string Title { get; set; } = string.Empty;
            public string OriginalDateTime { get; set; } = string.Empty;
            public string DigitizedDateTime { get; set; } = string.Empty;
            public string DirectionRef { get; set; } = string.Empty;
            public string MapDatum { get; set; } = string.Empty;

            public string Make { get; set; } = string.Empty;
            public string Model { get; set; } = string.Empty;
            public string LensMake { get; set; } = string.Empty;
            public string LensModel { get; set; } = string.Empty;
            public string Software { get; set; } = string.Empty;
            public string ShutterSpeed { get; set; } = string.Empty;
            public string Aperture { get; set; } = string.Empty;
            public string ISO { get; set; } = string.Empty;
            public string FocalLength { get; set; } = string.Empty;
            public string ExposureBias { get; set; } = string.Empty;
            public string MeteringMode { get; set; } = string.Empty;

            public string Flash { get; set; } = string.Empty;
            public string WhiteBalance { get; set; } = string.Empty;

            public string ImageWidth { get; set; } = string.Empty;
            public string ImageHeight { get; set; } = string.Empty;
            public string XResolution { get; set; } = string.Empty;
            public string YResolution { get; set; } = string.Empty;
            public string ColorSpace { get; set; } = string.Empty;
            public string Copyright { get; set; } = string.Empty;
            public string Artist { get; set; } = string.Empty;

            public string GPSSpeed { get; set; } = string.Empty;
            public string GPSSpeedRef { get; set; } = string.Empty;
            public string GPSTrack { get; set; } = string.Empty;
            public string GPSTrackRef { get; set; } = string.Empty;
        }

        /// <summary>
        /// Menu states are refreshed first so they match the loaded settings before any content
        /// appears. WebView2 is awaited before the startup paths are opened, so anything those
        /// paths trigger runs after initialization has finished.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateHeaderDisplayMenuState();
            InitializeUISettings();
            UpdateGsiMapMenuVisibility();
            UpdateMarkerMenuState();
            UpdateMapTypeMenuState();
            UpdateMapTypeButton(_currentMapType);


            // Apply icon size and view mode settings from ViewModel
            if (DataContext is MainViewModel vm)
            {
                // The icon size and view mode are read from saved settings and pushed into the
                // view model. ApplyViewMode and the menu refresh then make the UI match the stored
                // mode.
                var size = LoadIconSizeSetting();
                vm.CurrentIconSize = size;

                var viewMode = LoadViewModeSetting();
                vm.CurrentViewMode = viewMode;
                ApplyViewMode(viewMode);
                UpdateViewModeMenuState();
            }

            // Apply details panel visibility from settings  
            if (_isDetailsPanelVisible)
            {
                DetailsPanel.Visibility = Visibility.Visible;
                DetailsPanelSplitter.Visibility = Visibility.Visible;
                if (DetailsMenuItem != null)
                {
                    DetailsMenuItem.IsChecked = true;
                }
            }
            else
            {
                DetailsPanel.Visibility = Visibility.Collapsed;
                DetailsPanelSplitter.Visibility = Visibility.Collapsed;
                // メニューで隠したときと同じく、列の幅も 0 にする
                MapPanel.ColumnDefinitions[2].Width = new GridLength(0);
                MapPanel.ColumnDefinitions[2].MinWidth = 0;
                if (DetailsMenuItem != null)
                {
                    DetailsMenuItem.IsChecked = false;
                }
            }
            // The remaining steps run only after WebView2 initialization completes, because the
            // handler awaits each step in turn.
            await InitializeWebView2Async();
            var openedStartupPaths = await OpenStartupPathsAsync();
            // The last folder is restored only when no startup path was opened and the saved
            // folder still exists. An explicit startup path therefore takes priority over the
            // remembered folder.
            if (!openedStartupPaths && !string.IsNullOrEmpty(_lastFolderPath) && Directory.Exists(_lastFolderPath))
            {
                try
                {
                    // Navigation errors are logged instead of rethrown, so a failure here doesn't
                    // escape the async void handler.
                    ViewModel?.NavigateToPath(_lastFolderPath);
                }
                catch (Exception ex)
                {
                    AppLogger.Warn($"Error restoring last folder path: {ex.Message}", ex);
                }
            }
        }

        /// <summary>
        /// The method contains no await, so it runs start to finish on the calling thread.
        /// Cancellation is checked only on entry and after the loop, not between files.
        /// </summary>
        private async Task UpdateMapWithCurrentFilesAsync(CancellationToken cancellationToken, bool preserveMapCenter = false)
        {
            if (ViewModel == null || cancellationToken.IsCancellationRequested)
            {
                return;
            }

            try
            {
                // The selection is copied to a list so the loop works on a fixed snapshot. Cast
                // throws if a selected item is not a FileItem, and the outer catch handles that
                // case.
                var selectList = ((WpfListBox)FileListView).SelectedItems.Cast<FileItem>().ToList();
                // Markers are cleared on every item, not just the selected ones, so items that
                // were deselected lose their old numbers.
                foreach (var item in ViewModel.FileItems)
                {
                    item.MarkerNumber = string.Empty;
                }

                if (selectList.Count == 0)
                {
                    ShowNoGpsMessage();
                    return;
                }

                var gpsDataList = new List<GpsData>();

                // The counter advances only for photos that pass every check below, so marker
                // numbers stay consecutive across skipped files.
                var photoIndex = 0;
                foreach (var item in selectList)
                {
                    // Directories and unsupported extensions are skipped before any EXIF read is
                    // attempted.
                    if (item.IsDirectory || !ExifGpsChecker.IsSupportedMediaExtension(item.FullPath))
                    {
                        continue;
                    }

                    // Each file has its own try block, so one unreadable file is logged and
                    // skipped while the others are still mapped.
                    try
                    {
                        var exifClass = new ExifClass(item.FullPath);

                        var hasLat = !string.IsNullOrEmpty(exifClass.Latitude);
                        var hasLon = !string.IsNullOrEmpty(exifClass.Longitude);

                        if (!hasLat || !hasLon)
                        {
                            continue;
                        }

                        // Coordinates are parsed with the invariant culture, so a value like
                        // "35.5" parses the same way under any system locale.
                        if (!double.TryParse(exifClass.Latitude, NumberStyles.Float, CultureInfo.InvariantCulture, out var lat))
                        {
                            continue;
                        }

                        if (!double.TryParse(exifClass.Longitude, NumberStyles.Float, CultureInfo.InvariantCulture, out var lng))
                        {
                            continue;
                        }

                        // A position of exactly 0,0 is treated as having no GPS fix and is
                        // skipped.
                        if (lat == 0 && lng == 0)
                        {
                            continue;
                        }

                        // Values outside the valid latitude and longitude ranges are dropped, so
                        // only plausible coordinates reach the map.
                        if (lat < -90 || lat > 90 || lng < -180 || lng > 180)
                        {
                            continue;
                        }

                        // Direction is optional; it stays null when the tag is missing or cannot
                        // be parsed.
                        double? direction = null;

                        if (!string.IsNullOrEmpty(exifClass.Direction) &&
                            double.TryParse(exifClass.Direction, NumberStyles.Float, CultureInfo.InvariantCulture, out var dir))
                        {
                            direction = dir;
                        }

                        var thumbnailUrl = GetMapThumbnailUrl(item.FullPath, 200, 150);

                        var dateTime = "-";
                        // DateTime.MinValue marks a missing date, which is shown as "-".
                        if (exifClass.DateTaken != DateTime.MinValue)
                        {
                            dateTime = exifClass.DateTaken.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
                        }

                        var altitude = "-";
                        if (!string.IsNullOrEmpty(exifClass.Altitude))
                        {
                            // A numeric altitude is rounded to two decimals, so "123.456" becomes
                            // "123.46 m". A value that does not parse is shown unchanged.
                            if (double.TryParse(exifClass.Altitude, NumberStyles.Float, CultureInfo.InvariantCulture, out var altVal))
                            {
                                altitude = $"{altVal:F2} m";
                            }
                            else
                            {
                                altitude = exifClass.Altitude;
                            }
                        }

                        // If the file info lookup fails or the file is gone, the size falls back
                        // to "-" and the photo is still mapped.
                        var fileSize = "-";
                        try
                        {
                            var fi = new FileInfo(item.FullPath);
                            if (fi.Exists)
                            {
                                fileSize = FormatFileSize(fi.Length);
                            }
                        }
                        catch
                        {
                            fileSize = "-";
                        }

                        var title = exifClass.Title ?? "";
                        var originalDateTime = exifClass.DateTimeOriginal != DateTime.MinValue ? exifClass.DateTimeOriginal.ToString("yyyy/MM/dd HH:mm:ss") : "-";
                        var digitizedDateTime = exifClass.DateTimeDigitized != DateTime.MinValue ? exifClass.DateTimeDigitized.ToString("yyyy/MM/dd HH:mm:ss") : "-";
                        var directionRef = exifClass.DirectionRef ?? "";
                        var mapDatum = exifClass.MapDatum ?? "";

                        // The counter is incremented only after every check has passed, just
                        // before the record is added.
                        photoIndex++;

                        gpsDataList.Add(new GpsData
                        {
                            Latitude = lat,
                            Longitude = lng,
                            FileName = item.Name,
                            FilePath = item.FullPath,
                            Direction = direction,
                            ThumbnailUrl = thumbnailUrl,
                            DateTime = dateTime,
                            Altitude = altitude,
                            FileSize = fileSize,
                            Title = title,
                            OriginalDateTime = originalDateTime,
                            DigitizedDateTime = digitizedDateTime,
                            DirectionRef = directionRef,
                            MapDatum = mapDatum,
                            Make = exifClass.Make ?? "",
                            Model = exifClass.Model ?? "",
                            LensMake = exifClass.LensMake ?? "",
                            LensModel = exifClass.LensModel ?? "",
                            Software = exifClass.Software ?? "",
                            ShutterSpeed = exifClass.ShutterSpeed ?? "",
                            Aperture = exifClass.Aperture ?? "",
                            ISO = exifClass.IsoSpeed ?? "",
                            FocalLength = exifClass.FocalLength ?? "",
                            ExposureBias = exifClass.ExposureBias ?? "",
                            MeteringMode = exifClass.MeteringMode ?? "",
                            Flash = exifClass.Flash ?? "",
                            WhiteBalance = exifClass.WhiteBalance ?? "",
                            ImageWidth = exifClass.ImageWidth ?? "",
                            ImageHeight = exifClass.ImageHeight ?? "",
                            XResolution = exifClass.HorizontalResolution ?? "",
                            YResolution = exifClass.VerticalResolution ?? "",
                            ColorSpace = exifClass.ColorSpace ?? "",
                            Copyright = exifClass.Copyright ?? "",
                            Artist = exifClass.Artist ?? "",
                            GPSSpeed = exifClass.GpsSpeed ?? "",
                            GPSSpeedRef = exifClass.GpsSpeedRef ?? "",
                            GPSTrack = exifClass.GpsTrack ?? "",
                            GPSTrackRef = exifClass.GpsTrackRef ?? ""
                        });

                        // Numbers are assigned only when more than one item is selected, and that
                        // count includes folders and skipped files. For example, with three photos
                        // selected where the second has no GPS, the first gets
                        // GetCircledNumber(1), the third gets GetCircledNumber(2) and the second
                        // keeps an empty marker.
                        if (selectList.Count > 1)
                        {
                            item.MarkerNumber = GetCircledNumber(photoIndex);
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Warn($"GPS情報の取得に失敗: {item.Name} - {ex.Message}", ex);
                    }
                }

                // A cancellation requested while files were being read stops here, so stale
                // results are never drawn.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // If every selected file was filtered out, the no-GPS message is shown instead of
                // an empty map.
                if (gpsDataList.Count > 0)
                {
                    ShowGpsOnMap(gpsDataList, preserveMapCenter);
                }
                else
                {
                    ShowNoGpsMessage();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"マップ更新エラー: {ex.Message}", ex);
                ShowNoGpsMessage();
            }
        }

        private async Task LoadOsmLocationForCoordinatesAsync(double lat, double lng)
        {
            try
            {
                // The key is built from the raw coordinates, so lat 35.5 and lng 139.25 give
                // "35.5,139.25" and the cache key "osm_35.5,139.25".
                var requestKey = $"{lat},{lng}";
                var cacheKey = $"osm_{requestKey}";
                // A coordinate already in the cache causes an early return, so no second lookup is
                // made.
                if (_locationCache.ContainsKey(cacheKey)) return;

                var fallbackText = LocalizationHelper.JpEn("取得できませんでした", "Unable to retrieve");
                // An empty or null result is replaced by the localized "unable to retrieve" text,
                // so the cache never stores an empty address.
                var resultText = await GetAddressFromCoordinates(lat, lng);
                if (string.IsNullOrEmpty(resultText))
                {
                    resultText = fallbackText;
                }

                // The result is sent under the "osm" source with the plain request key. If there
                // is no host object, the text is silently dropped.
                _mapHostObject?.UpdateLocationCache("osm", requestKey, resultText);
            }
            catch (Exception ex)
            {
                // Lookup failures are logged and not rethrown, so callers don't need their own
                // error handling.
                AppLogger.Warn($"Error fetching OSM location: {ex.Message}", ex);
            }
        }
    }
}
