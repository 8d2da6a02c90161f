/*
 * Builds the Google Maps page that the window's web view shows for photos with GPS data, and makes
 * the small JPEG thumbnails used on map pages. ShowGpsOnGoogleMap refreshes the file-name cache
 * and turns each GpsData into a JavaScript array row. It then works out centre and zoom and loads
 * the whole page as one HTML string. The page calls back into the host object mapHost for zoom,
 * centre, clicks, double-clicks and drags, naming each marker by its file name. Thumbnails are
 * cached as JPEG files keyed by a hash of path, write time and box size, and old ones are swept on
 * the first thumbnail request.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Wpf;
using ImageMagick;
using MapPhotoExplorer;
using Bitmap = System.Drawing.Bitmap;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;

namespace MapPhotoExplorer
{
    public partial class MainWindow : Window
    {
        // GPS表示用メソッド
        private async Task ShowGpsOnGoogleMap(List<GpsData> gpsDataList, bool preserveMapCenter = false)
        {
            // With no initialized web view or no points there is nothing to draw, so the no-GPS
            // message is shown and no page is built; the min/max centre code further down relies
            // on the list being non-empty.
            if (_mapWebView?.CoreWebView2 == null || gpsDataList == null || gpsDataList.Count == 0)
            {
                ShowNoGpsMessage();
                return;
            }

            // Rebuilt before the new page is loaded, so the file names that page sends back match
            // this list rather than the previous selection.
            RebuildGpsDataCache(gpsDataList);

            // 地図IDを取得
            string mapTypeId = _currentMapType switch
            {
                "GoogleMapRoadmap" => "google.maps.MapTypeId.ROADMAP",
                "GoogleMapTerrain" => "google.maps.MapTypeId.TERRAIN",
                "GoogleMapSatellite" => "google.maps.MapTypeId.SATELLITE",
                "GoogleMapHybrid" => "google.maps.MapTypeId.HYBRID",
                _ => "google.maps.MapTypeId.ROADMAP"
            };

            // The page reads each row's fields by position, so the row layout in BuildMarkerDataJs
            // and the markerData[0..14] reads in the script must change together.
            string markersJs = BuildMarkerDataJs(gpsDataList);

            int mapMaxZoom = GetMaxZoomLevel(_currentMapType);
            // Clamps the stored zoom to what the map type supports: a stored 21 with a maximum of
            // 19 opens at 19, and the page's maxZoom option keeps later zooming within the same
            // limit.
            int effectiveZoom = Math.Min(_mapZoomLevel, mapMaxZoom);
            // Kept as strings because they are pasted straight into the script as JavaScript
            // number literals.
            var (centerLatStr, centerLonStr) = GetMapCenter(gpsDataList, preserveMapCenter);

            // Both calls pass the same pair, so the API's UI language and the page's lang
            // attribute follow the same localization choice.
            string languageCode = LocalizationHelper.JpEn("ja", "en");
            string htmlLanguage = LocalizationHelper.JpEn("ja", "en");
            // A present key is URL-escaped and followed by '&' so the language parameter after it
            // still forms a valid query; with no key the script URL carries only the language.
            string apiKeyParam = string.IsNullOrEmpty(googleMapsApiKey) ? string.Empty : "key=" + Uri.EscapeDataString(googleMapsApiKey) + "&";

            // Every {...} hole is filled on the C# side before the page exists, and doubled braces
            // become literal braces for CSS and JavaScript. mapTypeId goes in unquoted because it
            // names a Maps constant. Direction arrows need a non-null direction and thumbnails a
            // non-empty image string. Otherwise several markers get numbered circles while a
            // single marker keeps the default pin. Without a preserved centre, one marker is
            // centred at the stored zoom, and several are fitted to their bounds, which replaces
            // the initial zoom.
            string mapHtml = $@"
<!DOCTYPE html>
<html lang='{htmlLanguage}'>
<head>
    <meta charset='UTF-8'>
    <meta name='viewport' content='width=device-width, initial-scale=1.0'>
    <!-- Cache buster: {DateTime.Now.Ticks} -->
    <script src='https://maps.googleapis.com/maps/api/js?{apiKeyParam}language={languageCode}'></script>
    <style>
        body {{ margin: 0; padding: 0; }}
        #map {{ width: 100%; height: 100vh; }}
        /* ホバー用 InfoWindow を Leaflet ツールチップ並みに小さくする */
        /* （×閉じるボタン・ヘッダー行を非表示にし、余白を最小化） */
        .gm-style-iw-c {{
            max-width: none !important;
            padding: 0 !important;
            border-radius: 4px !important;
        }}
        .gm-style-iw-d {{
            overflow: hidden !important;
            padding: 0 !important;
        }}
        .gm-style-iw-chr {{ display: none !important; }}
        .gm-style-iw-c button.gm-ui-hover-effect {{ display: none !important; }}
    </style>
</head>
<body>
    <div id='map'></div>
    <script>
        // HTMLエスケープ関数（XSS対策）
        function escapeHtml(str) {{
            if (!str) return str || '';
            return String(str).replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;').replace(/""/g, '&quot;').replace(/'/g, '&#39;');
        }}

        var markers = [
{markersJs}
        ];
        var markerType = '{_currentMarkerType}';
        var popupClickExif = {_popupClickExif.ToString().ToLower()};
        // サムネイル画像マーカー選択時はマーカー自体がサムネイルのため、ホバーではファイル名のみ表示
        var popupHoverThumbnail = (markerType !== 'Thumbnail');
        var popupHoverFileName = true;   // 常に有効

        // 地図の初期化（maxZoomを超えないように制限）
        var map = new google.maps.Map(document.getElementById('map'), {{
            center: {{lat: {centerLatStr}, lng: {centerLonStr}}},
            zoom: {effectiveZoom},
            maxZoom: {mapMaxZoom},
            mapTypeId: {mapTypeId},
            mapTypeControl: false,
            fullscreenControl: false,
            disableDoubleClickZoom: true,
            tilt: 0
        }});

        var infoWindow = new google.maps.InfoWindow({{
            maxWidth: 350,
            disableAutoPan: false
        }});
        var googleMarkers = [];

        // ズーム変更イベント
        map.addListener('zoom_changed', function() {{
            chrome.webview.hostObjects.mapHost.MapZoomChanged(map.getZoom());
        }});

        // 地図移動イベント
        map.addListener('center_changed', function() {{
            var center = map.getCenter();
            chrome.webview.hostObjects.mapHost.MapCenterChanged(
                center.lat().toString(),
                center.lng().toString()
            );
        }});

        // マーカーを追加
        markers.forEach(function(markerData, index) {{
            var lat = markerData[0];
            var lng = markerData[1];
            var fileName = markerData[2];
            var markerNumber = markerData[3];
            var direction = markerData[4];
            var filePath = markerData[5];
            var thumbnailBase64 = markerData[6];
            var dateTime = markerData[7];
            var altitude = markerData[8];
            var fileSize = markerData[9];
            var title = markerData[10];
            var originalDateTime = markerData[11];
            var digitizedDateTime = markerData[12];
            var directionRef = markerData[13];
            var mapDatum = markerData[14];

            var markerOptions = {{
                position: {{lat: lat, lng: lng}},
                map: map,
                draggable: true,
                title: fileName
            }};

            // マーカータイプに応じてアイコンを設定
            if (markerType === 'ImgDirection' && direction !== null) {{
                // 撮影方向マーカー
                markerOptions.icon = {{
                    path: google.maps.SymbolPath.FORWARD_CLOSED_ARROW,
                    scale: 5,
                    fillColor: '#0078d4',
                    fillOpacity: 0.8,
                    strokeColor: '#ffffff',
                    strokeWeight: 2,
                    rotation: direction
                }};
            }} else if (markerType === 'FileName') {{
                // ファイル名マーカー
                markerOptions.label = {{
                    text: fileName,
                    color: '#303030',
                    fontSize: '12px',
                    fontWeight: 'bold'
                }};
            }} else if (markerType === 'Thumbnail' && thumbnailBase64) {{
                // サムネイル画像マーカー
                markerOptions.icon = {{
                    url: thumbnailBase64,
                    scaledSize: new google.maps.Size(80, 60),
                    anchor: new google.maps.Point(40, 30)
                }};
            }} else if (markers.length > 1) {{
                // 複数選択時は番号付きマーカー
                markerOptions.label = {{
                    text: markerNumber.toString(),
                    color: '#ffffff',
                    fontSize: '14px',
                    fontWeight: 'bold'
                }};
                markerOptions.icon = {{
                    path: google.maps.SymbolPath.CIRCLE,
                    scale: 15,
                    fillColor: '#0078d4',
                    fillOpacity: 1,
                    strokeColor: '#ffffff',
                    strokeWeight: 3
                }};
            }}

            var marker = new google.maps.Marker(markerOptions);
            googleMarkers.push(marker);

            // マーカークリック時に詳細情報を表示
            marker.addListener('click', function() {{
                if (popupClickExif) window.chrome.webview.hostObjects.sync.mapHost.ShowFileDetailsFromMarker(fileName);
            }});

            // マーカーダブルクリックで、関連アプリケーションでファイルを開く
            marker.addListener('dblclick', function() {{
                window.chrome.webview.hostObjects.sync.mapHost.OpenFileFromMarker(fileName);
            }});

            // ホバー時の処理（サムネイル/ファイル名表示）
            if (popupHoverThumbnail || popupHoverFileName) {{
                var hoverInfoWindow = new google.maps.InfoWindow({{
                    maxWidth: 350,
                    disableAutoPan: false
                }});

                marker.addListener('mouseover', function() {{
                    var hoverHtml = '<div style=""font-family: Arial, sans-serif; padding: 3px 8px; text-align: center; box-sizing: border-box;"">';
                    if (popupHoverThumbnail && thumbnailBase64) {{
                        hoverHtml += '<img src=""' + thumbnailBase64 + '"" style=""max-width: 100px; max-height: 100px; display: block; width: auto; height: auto; margin: 0 auto;"" />';
                    }}
                    if (popupHoverFileName) {{
                        hoverHtml += '<p style=""margin: ' + (popupHoverThumbnail && thumbnailBase64 ? '4px' : '0') + ' auto 0 auto; font-size: 11px; line-height: 1.2; max-width: 160px; text-align: center; word-wrap: break-word; overflow-wrap: break-word; white-space: nowrap;""><strong>' + escapeHtml(fileName) + '</strong></p>';
                    }}
                    hoverHtml += '</div>';

                    hoverInfoWindow.setContent(hoverHtml);
                    hoverInfoWindow.open(map, marker);
                }});

                marker.addListener('mouseout', function() {{
                    hoverInfoWindow.close();
                }});
            }}

            // ドラッグ終了イベント
            marker.addListener('dragend', function(event) {{
                var newPos = event.latLng;
                chrome.webview.hostObjects.mapHost.MarkerMoved(
                    fileName,
                    newPos.lat().toString(),
                    newPos.lng().toString()
                );
            }});
        }});

        // マーカーの表示位置を調整（地図種別切り替え時は現在の位置を維持）
        var preserveMapCenter = {preserveMapCenter.ToString().ToLower()};
        if (!preserveMapCenter) {{
            if (markers.length === 1) {{
                map.setCenter({{lat: markers[0][0], lng: markers[0][1]}});
                map.setZoom({_mapZoomLevel});
            }} else if (markers.length > 1) {{
                var bounds = new google.maps.LatLngBounds();
                markers.forEach(function(m) {{
                    bounds.extend({{lat: m[0], lng: m[1]}});
                }});
                map.fitBounds(bounds);
            }}
        }}
    </script>
</body>
</html>";

            // Loading a new page replaces the previous one, so its markers and listeners are
            // dropped.
            _mapWebView.CoreWebView2.NavigateToString(mapHtml);
            // NavigateToString is not awaited, so the method completes once loading starts, before
            // the map script has run.
            await Task.CompletedTask;
        }

        /// <summary>
        /// GPS データキャッシュをクリアして再構築（重複を防ぐため）。地図ページのマーカー操作は
        /// ファイル名でこのキャッシュを引く。
        /// </summary>
        private void RebuildGpsDataCache(List<GpsData> gpsDataList)
        {
            // Cleared first so photos from an earlier selection can no longer be looked up.
            _gpsDataCache.Clear();
            foreach (var gpsData in gpsDataList)
            {
                // Entries without a file name are skipped since nothing could address them; when
                // two entries share a name, the later one in the list wins.
                if (!string.IsNullOrEmpty(gpsData.FileName))
                {
                    _gpsDataCache[gpsData.FileName] = gpsData;
                }
            }
        }

        /// <summary>
        /// The map's centre as JavaScript number literals. The saved center is used only when the
        /// caller asks to keep it and both saved coordinates exist; otherwise the bounding-box
        /// midpoint is used.
        /// </summary>
        private (string Latitude, string Longitude) GetMapCenter(List<GpsData> gpsDataList, bool preserveMapCenter)
        {
            // 中心座標を計算
            double minLat = gpsDataList.Min(g => g.Latitude);
            // Min and Max throw on an empty list, so at least one point is required, which
            // ShowGpsOnGoogleMap checks before calling.
            double maxLat = gpsDataList.Max(g => g.Latitude);
            double minLon = gpsDataList.Min(g => g.Longitude);
            double maxLon = gpsDataList.Max(g => g.Longitude);
            // Midpoint of the bounding box, not the mean: latitudes 35.0, 35.1 and 36.0 centre on
            // 35.5.
            double centerLat = (minLat + maxLat) / 2;
            double centerLon = (minLon + maxLon) / 2;

            bool useSavedCenter = preserveMapCenter && _mapLatitude != null && _mapLongitude != null;
            // Invariant culture keeps '.' as the decimal separator the script needs; a culture
            // using ',' would emit 35,5 and break the object literal.
            string centerLatStr = useSavedCenter ? _mapLatitude : centerLat.ToString(CultureInfo.InvariantCulture);
            string centerLonStr = useSavedCenter ? _mapLongitude : centerLon.ToString(CultureInfo.InvariantCulture);
            return (centerLatStr, centerLonStr);
        }

        /// <summary>
        /// The marker rows of the map page script, shared by the Google and Leaflet pages.
        /// </summary>
        private string BuildMarkerDataJs(List<GpsData> gpsDataList)
        {
            // マーカー情報をJavaScript用に変換
            int markerIndex = 0;
            // markerIndex is captured by the lambda and advanced per element, so string.Join's
            // single pass numbers the rows 1, 2, 3 in list order.
            return string.Join(",\n", gpsDataList.Select(g =>
            {
                int currentIndex = markerIndex++;
                // A missing direction becomes the JavaScript literal null, which the page checks
                // before drawing a direction arrow.
                string directionStr = g.Direction != null ? g.Direction.Value.ToString(CultureInfo.InvariantCulture) : "null";
                string filePathEscaped = EscapeJavaScriptString(g.FilePath);
                string fileName = EscapeJavaScriptString(g.FileName);
                string thumbnailBase64 = g.ThumbnailUrl.Replace("'", "\\'");
                string dateTimeEscaped = EscapeJavaScriptString(g.DateTime);
                string altitudeEscaped = EscapeJavaScriptString(g.Altitude);
                string fileSizeEscaped = EscapeJavaScriptString(g.FileSize);
                string titleEscaped = EscapeJavaScriptString(g.Title);
                string originalDateTimeEscaped = EscapeJavaScriptString(g.OriginalDateTime);
                string digitizedDateTimeEscaped = EscapeJavaScriptString(g.DigitizedDateTime);
                string directionRefEscaped = EscapeJavaScriptString(g.DirectionRef);
                string mapDatumEscaped = EscapeJavaScriptString(g.MapDatum);
                // Order fixes the script's indices: 0 latitude, 1 longitude, 2 name, 3 one-based
                // number, 4 direction, then path, thumbnail, date, altitude, size, title, original
                // and digitized dates, direction reference and datum; numbers stay unquoted, text
                // is single-quoted.
                return $"    [{g.Latitude.ToString(CultureInfo.InvariantCulture)}, {g.Longitude.ToString(CultureInfo.InvariantCulture)}, " +
                       $"'{fileName}', {currentIndex + 1}, {directionStr}, " +
                       $"'{filePathEscaped}', '{thumbnailBase64}', '{dateTimeEscaped}', " +
                       $"'{altitudeEscaped}', '{fileSizeEscaped}', '{titleEscaped}', " +
                       $"'{originalDateTimeEscaped}', '{digitizedDateTimeEscaped}', " +
                       $"'{directionRefEscaped}', '{mapDatumEscaped}']";
            }));
        }

        /// <summary>
        /// Returns a URL for a cached JPEG thumbnail of filePath, or an empty string when none can
        /// be made; any exception is logged and also yields an empty string.
        /// </summary>
        private string GetMapThumbnailUrl(string filePath, int maxWidth = 200, int maxHeight = 150)
        {
            try
            {
                string thumbDir = Path.Combine(localAppFolder, "mapthumbs");
                if (!Directory.Exists(thumbDir))
                    Directory.CreateDirectory(thumbDir);

                // The flag is set before the sweep, so cleanup runs only on the first thumbnail
                // request.
                if (!_mapThumbsCleaned)
                {
                    _mapThumbsCleaned = true;
                    CleanupOldMapThumbnails(thumbDir);
                }

                // The write time in the key makes an edited photo get a new cache file instead of
                // a stale thumbnail; the old file stays until the seven-day sweep removes it.
                long ticks = File.GetLastWriteTimeUtc(filePath).Ticks;
                string key = ComputeThumbKey($"{filePath}|{ticks}|{maxWidth}x{maxHeight}");
                string localPath = Path.Combine(thumbDir, key + ".jpg");

                // An existing file with this key is reused without decoding the source.
                if (!File.Exists(localPath))
                {
                    byte[] bytes = GenerateThumbnailJpegBytes(filePath, maxWidth, maxHeight);
                    // Null or empty output, such as from an image reporting zero size, writes no
                    // file, so a later call tries again.
                    if (bytes == null || bytes.Length == 0)
                    {
                        return string.Empty;
                    }
                    File.WriteAllBytes(localPath, bytes);
                }

                // The caller receives a URL built from the key, not the local file path.
                return "https://MapFiles/mapthumbs/" + key + ".jpg";
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Error creating map thumbnail file: " + ex.Message, ex);
                return string.Empty;
            }
        }

        // サムネイルファイルキー生成（パス＋更新日時＋サイズのハッシュ）
        private static string ComputeThumbKey(string input)
        {
            // The hash only derives a fixed-length file name: 20 bytes become 40 lowercase hex
            // characters, whatever the length or characters of the path.
            byte[] hash = SHA1.HashData(Encoding.UTF8.GetBytes(input));
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>
        /// Deletes cached thumbnails older than seven days by write time; each delete failure is
        /// skipped on its own so one locked file does not stop the sweep, while a failure to list
        /// the folder is logged.
        /// </summary>
        private void CleanupOldMapThumbnails(string thumbDir)
        {
            try
            {
                const int CacheMaxDays = 7;
                // Both cutoff and GetLastWriteTime are local times. Reusing a thumbnail does not
                // change its write time, so even often-shown thumbnails are removed and recreated
                // after seven days.
                DateTime cutoff = DateTime.Now.AddDays(-CacheMaxDays);
                foreach (string file in Directory.EnumerateFiles(thumbDir, "*.jpg"))
                {
                    try
                    {
                        if (File.GetLastWriteTime(file) < cutoff)
                        {
                            File.Delete(file);
                        }
                    }
                    catch { /* ファイル削除エラーは無視 */ }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Error cleaning map thumbnails: " + ex.Message, ex);
            }
        }

        // 地図表示用サムネイルのJPEGバイト列を生成（maxWidth×maxHeight に収まるよう縮小）
        private byte[] GenerateThumbnailJpegBytes(string filePath, int maxWidth, int maxHeight)
        {
            // Lower-cased so .HEIC and .heic take the same branch.
            string ext = Path.GetExtension(filePath).ToLower();

            if (VideoFileHelper.IsVideoExtension(ext))
            {
                // Videos use the shell's thumbnail at quality 85, the same quality as the other
                // branches.
                return ShellThumbnail.GetThumbnailJpegBytes(filePath, maxWidth, maxHeight, 85);
            }

            // HEIC/HEIF is decoded with ImageMagick; other formats go through the WPF decoders.
            if (ext == ".heic" || ext == ".heif")
            {
                using (var image = new MagickImage(filePath))
                {
                    // Fits the box keeping the aspect ratio: 4032×3024 into 200×150 gives
                    // min(0.0496, 0.0496), about 200×150 after truncation.
                    double ratio = Math.Min((double)maxWidth / image.Width, (double)maxHeight / image.Height);
                    uint newW = (uint)(image.Width * ratio);
                    uint newH = (uint)(image.Height * ratio);
                    image.Resize(newW, newH);
                    image.AutoOrient();
                    image.Format = ImageMagick.MagickFormat.Jpeg;
                    image.Quality = 85;
                    return image.ToByteArray();
                }
            }
            else
            {
                using var sourceStream = new FileStream(filePath, FileMode.Open, FileAccess.Read,
                    System.IO.FileShare.ReadWrite);
                // DelayCreation reads the size from the header without decoding pixels, so this
                // first pass is cheap.
                var decoderFrame = BitmapFrame.Create(sourceStream,
                    BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                int origW = decoderFrame.PixelWidth;
                int origH = decoderFrame.PixelHeight;
                // A zero dimension would make the scale infinite; null tells the caller no
                // thumbnail exists.
                if (origW <= 0 || origH <= 0)
                {
                    return null;
                }
                // Only the width goes to the decoder and the height follows the aspect ratio. For
                // 3000×4000 into 200×150: scale = min(0.0667, 0.0375) = 0.0375, width 112, height
                // about 150. Max(1, …) keeps a very tall image from giving width 0.
                double scale = Math.Min((double)maxWidth / origW, (double)maxHeight / origH);
                int decodeWidth = Math.Max(1, (int)(origW * scale));

                // The header read moved the stream, so it is rewound before the full decode.
                sourceStream.Position = 0;
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes everything during EndInit, so the stream can be disposed when the
                // method returns.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                bitmap.StreamSource = sourceStream;
                bitmap.DecodePixelWidth = decodeWidth;
                bitmap.EndInit();
                // Freezing makes the bitmap read-only and usable from other threads.
                bitmap.Freeze();

                using var outStream = new MemoryStream();
                var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                encoder.Save(outStream);
                return outStream.ToArray();
            }
        }
    }
}
