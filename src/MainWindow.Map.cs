/*
 * Hosts the photo map in a WebView2 control and keeps it in step with the selected files and the
 * chosen map type. InitializeWebView2Async sets the control up and registers MapHostObject as
 * mapHost, the bridge through which page scripts report zoom, center, marker clicks and drags.
 * ShowGpsOnMap renders a Leaflet page for OpenStreetMap and GSI layers and sends Google types to
 * ShowGpsOnGoogleMap. ShowNoGpsMessage and ShowLoadingMessageAsync show simple placeholder pages.
 * The map-type handlers update _currentMapType, _mapZoomLevel and the menu check marks, then
 * redraw, and HandleMarkerMoved writes a dragged position back into the file.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;
using System.Windows.Media.Imaging;
using System.Globalization;
// Microsoft.Web.WebView2.Core は必要時のみ明示的にusing
using WpfMenuItem = System.Windows.Controls.MenuItem;

namespace MapPhotoExplorer
{
    /// <summary>
    /// 地図（WebView2）表示・地図種別切替・マーカー表示制御
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        #region Map WebView

        private void InitializeUISettings()
        {
            // パンくずリストを初期化
            BuildBreadcrumb();
        }

        private async Task InitializeWebView2Async()
        {
            try
            {
                _mapWebView = new WebView2();

                var mapWebViewBorder = MapWebViewBorder;
                if (mapWebViewBorder != null)
                {
                    mapWebViewBorder.Child = _mapWebView;
                }

                // The environment keeps its browser data in localAppFolder. The same folder is
                // then served to pages under the virtual host name MapFiles, so page content can
                // load files from it by that name.
                var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, localAppFolder, null);
                await _mapWebView.EnsureCoreWebView2Async(env);

                _mapWebView.CoreWebView2.SetVirtualHostNameToFolderMapping("MapFiles", localAppFolder, Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);

                // Without these settings, right-click would show the browser menu and F12 would
                // open developer tools on the map page.
                _mapWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                _mapWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                _mapWebView.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;

                _mapHostObject = new MapHostObject(this);
                // Registered before any page loads, so each page the control shows can reach
                // chrome.webview.hostObjects.mapHost. The Leaflet page calls it for zoom, center,
                // click, double-click and drag events.
                _mapWebView.CoreWebView2.AddHostObjectToScript("mapHost", _mapHostObject);

                // Fires after every navigation, placeholder pages included.
                _mapWebView.NavigationCompleted += MapWebView_NavigationCompleted;

                _mapWebView.CoreWebView2.WebMessageReceived += (s, e) => { };

                // The first page shown is the no-location placeholder.
                ShowNoGpsMessage();
            }
            catch (Exception ex)
            {
                // When the runtime cannot start, the control stays in place without a
                // CoreWebView2. ShowNoGpsMessage, ShowLoadingMessageAsync and the Leaflet path of
                // ShowGpsOnMap check for that and draw nothing.
                MessageBox.Show(LocalizationHelper.JpEn($"WebView2ランタイムの初期化に失敗しました。\n{ex.Message}\n\nMicrosoft Edge WebView2 Runtimeをインストールしてください。", $"Failed to initialize WebView2 runtime.\n{ex.Message}\n\nPlease install Microsoft Edge WebView2 Runtime."),
                    aplTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// After a page finishes loading, the selected file's cached coordinates go to the location
        /// lookup for the current provider. Google and GSI lookups are called directly; any other
        /// type starts the OpenStreetMap lookup without awaiting it. Nothing happens when no file
        /// is selected or the file has no entry in _gpsDataCache.
        /// </summary>
        private void MapWebView_NavigationCompleted(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_currentSelectedFileName) &&
                _gpsDataCache.TryGetValue(_currentSelectedFileName, out var gpsData))
            {
                if (_currentMapType.StartsWith("Google"))
                {
                    FetchGoogleLocation(gpsData.Latitude, gpsData.Longitude);
                }
                else if (_currentMapType.StartsWith("Gsi"))
                {
                    FetchGsiLocation(gpsData.Latitude, gpsData.Longitude);
                }
                else
                {
                    _ = LoadOsmLocationForCoordinatesAsync(gpsData.Latitude, gpsData.Longitude);
                }
            }
        }

        private void ShowNoGpsMessage()
        {
            if (_mapWebView?.CoreWebView2 != null)
            {
                string noGpsMessage = LocalizationHelper.UI.NoGpsInfo;
                // Doubled braces in this interpolated string become single CSS braces. The flex
                // body centers the message in the full window height.
                string html = $@"
                <html>
                <head>
                    <style>
                        body {{ margin:0; padding:0; display:flex; align-items:center; justify-content:center; height:100vh; font-family:sans-serif; }}
                    </style>
                </head>
                <body>
                    <div style='text-align:center; color:#AAAAAA; font-size:14px;'>
                        {noGpsMessage}
                    </div>
                </body>
                </html>";

                _mapWebView.CoreWebView2.NavigateToString(html);
            }
        }

        /// <summary>
        /// Waits until the loading page has rendered, or one second has passed, whichever
        /// comes first, so the caller is never held up by a navigation that does not complete.
        /// </summary>
        private async Task ShowLoadingMessageAsync()
        {
            if (_mapWebView?.CoreWebView2 != null)
            {
                string loadingText = LocalizationHelper.JpEn("読み込み中...", "Loading...");
                string html = $@"
                <html>
                <body style='margin:0; padding:0; display:flex; align-items:center; justify-content:center; height:100vh; font-family:sans-serif;'>
                    <div style='text-align:center; color:#0078D4; font-size:14px;'>
                        {loadingText}
                    </div>
                </body>
                </html>";

                // The handler unsubscribes itself on the first completion. It is attached before
                // NavigateToString so that a quick completion is not missed.
                var tcs = new TaskCompletionSource<bool>();
                EventHandler<Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs>? handler = null;
                handler = (s, e) =>
                {
                    _mapWebView.CoreWebView2.NavigationCompleted -= handler;
                    tcs.TrySetResult(true);
                };
                _mapWebView.CoreWebView2.NavigationCompleted += handler;
                _mapWebView.CoreWebView2.NavigateToString(html);

                // Whichever finishes first ends the wait. If the navigation never completes, the
                // handler stays attached until a later navigation completes.
                await Task.WhenAny(tcs.Task, Task.Delay(1000));
            }
        }

        /// <summary>
        /// The item's Tag becomes the map type. The view is fitted to the markers again.
        /// </summary>
        private void MapTypeComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                var selectedItem = comboBox.SelectedItem as System.Windows.Controls.ComboBoxItem;
                if (selectedItem != null)
                {
                    // Tag で地図種別を判定
                    var tag = selectedItem.Tag?.ToString();
                    if (!string.IsNullOrEmpty(tag))
                    {
                        // Zoom is not clamped here; ShowGpsOnMap caps it with Math.Min at draw
                        // time. The redraw runs without being awaited.
                        _currentMapType = tag;
                        _ = UpdateMapWithCurrentFilesAsync(CancellationToken.None, preserveMapCenter: false);
                    }
                }
            }
        }

        private void MapTypeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is System.Windows.Controls.Button button && button.ContextMenu != null)
                {
                    // A button's ContextMenu opens on right-click by default. Setting IsOpen here
                    // opens it on left-click instead, placed under the button.
                    button.ContextMenu.PlacementTarget = button;
                    button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                    button.ContextMenu.IsOpen = true;
                }
            }
            catch (Exception ex) { AppLogger.Warn($"Error opening map type menu: {ex.Message}", ex); }
        }

        private void MapTypeButton_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            UpdateMapTypeMenuState();
        }

        private void MapTypeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is System.Windows.Controls.MenuItem menuItem && menuItem.Tag is string mapType)
                {
                    // 地図タイプ変更時にズームレベルを上限内にクランプ
                    int mapMax = GetMaxZoomLevel(mapType);
                    if (_mapZoomLevel > mapMax)
                    {
                        _mapZoomLevel = mapMax;
                    }

                    // 変更前の地図種別を保存（経緯度計算方式の判定に使用）
                    string previousMapType = _currentMapType;

                    _currentMapType = mapType;

                    UpdateMapTypeMenuState();

                    // ボタンのテキストとアイコンを更新
                    UpdateMapTypeButton(mapType, menuItem.Header?.ToString() ?? "");

                    // preserveMapCenter keeps the current view across a type change.
                    _ = UpdateMapWithCurrentFilesAsync(CancellationToken.None, preserveMapCenter: true);

                    // 地図プロバイダが切り替わった場合、詳細パネルを再表示
                    if (GetMapProvider(previousMapType) != GetMapProvider(mapType))
                    {
                        RefreshDetailsPanelForSelectedFile();
                    }

                    // 逆ジオコーディングの利用可否（Google系 + APIキー）が切り替わった場合、住所も再取得
                    bool prevUsedGoogleGeocoding = previousMapType.StartsWith("Google") && !string.IsNullOrEmpty(googleMapsApiKey);
                    bool nextUsesGoogleGeocoding = mapType.StartsWith("Google") && !string.IsNullOrEmpty(googleMapsApiKey);
                    if (prevUsedGoogleGeocoding != nextUsesGoogleGeocoding)
                    {
                        ReloadAddressesForVisibleItems();
                    }
                }
            }
            catch (Exception ex) { AppLogger.Warn($"Error changing map type: {ex.Message}", ex); }
        }

        /// <summary>
        /// The caption is the fixed localized label, and only the icon depends on the map type. The
        /// icon is chosen by prefix, with the OpenStreetMap icon for any unmatched prefix, and the
        /// pack URI loads it from the application's resources.
        /// </summary>
        private void UpdateMapTypeButton(string mapType, string displayText = "")
        {
            try
            {
                // 地図種別に応じてボタンのテキストとアイコンを更新
                if (MapTypeButtonText != null)
                {
                    MapTypeButtonText.Text = LocalizationHelper.JpEn("地図種別", "Map Type");
                }

                if (MapTypeButtonImage != null)
                {
                    // 地図種別に応じたアイコンを設定
                    string iconPath = "Resources/OpenStreetMap.png";
                    if (mapType.StartsWith("Osm"))
                    {
                        iconPath = "Resources/OpenStreetMap.png";
                    }
                    else if (mapType.StartsWith("Gsi"))
                    {
                        iconPath = "Resources/地理院地図.png";
                    }
                    else if (mapType.StartsWith("GoogleMap"))
                    {
                        iconPath = "Resources/googleMap.png";
                    }

                    var bitmapImage = new System.Windows.Media.Imaging.BitmapImage(new Uri($"pack://application:,,,/{iconPath}"));
                    MapTypeButtonImage.Source = bitmapImage;
                }
            }
            catch (Exception ex) { AppLogger.Warn($"Error updating map type button: {ex.Message}", ex); }
        }

        private void UpdateMapTypeMenuState()
        {
            try
            {
                // OpenStreetMap メニュー
                if (OsmStandardMenuItem != null) OsmStandardMenuItem.IsChecked = (_currentMapType == "OsmStandard");
                if (OsmHumanitarianMenuItem != null) OsmHumanitarianMenuItem.IsChecked = (_currentMapType == "OsmHumanitarian");
                if (OsmTopoMenuItem != null) OsmTopoMenuItem.IsChecked = (_currentMapType == "OsmTopo");
                if (OsmCycleMenuItem != null) OsmCycleMenuItem.IsChecked = (_currentMapType == "OsmCycle");

                // 国土地理院地図 メニュー
                if (GsiStandardMenuItem != null) GsiStandardMenuItem.IsChecked = (_currentMapType == "GsiStandard");
                if (GsiPaleMenuItem != null) GsiPaleMenuItem.IsChecked = (_currentMapType == "GsiPale");
                if (GsiPhotoMenuItem != null) GsiPhotoMenuItem.IsChecked = (_currentMapType == "GsiPhoto");
                if (GsiBlankMenuItem != null) GsiBlankMenuItem.IsChecked = (_currentMapType == "GsiBlank");
                if (GsiEnglishMenuItem != null) GsiEnglishMenuItem.IsChecked = (_currentMapType == "GsiEnglish");
                if (GsiHillshadeMenuItem != null) GsiHillshadeMenuItem.IsChecked = (_currentMapType == "GsiHillshade");
                if (GsiSlopeMenuItem != null) GsiSlopeMenuItem.IsChecked = (_currentMapType == "GsiSlope");
                if (GsiLandsatMenuItem != null) GsiLandsatMenuItem.IsChecked = (_currentMapType == "GsiLandsat");

                // Google Maps メニュー
                if (GoogleMapRoadmapMenuItem != null) GoogleMapRoadmapMenuItem.IsChecked = (_currentMapType == "GoogleMapRoadmap");
                if (GoogleMapTerrainMenuItem != null) GoogleMapTerrainMenuItem.IsChecked = (_currentMapType == "GoogleMapTerrain");
                if (GoogleMapSatelliteMenuItem != null) GoogleMapSatelliteMenuItem.IsChecked = (_currentMapType == "GoogleMapSatellite");
                if (GoogleMapHybridMenuItem != null) GoogleMapHybridMenuItem.IsChecked = (_currentMapType == "GoogleMapHybrid");
            }
            catch (Exception ex) { AppLogger.Warn($"Error updating map type menu state: {ex.Message}", ex); }
        }

        private void MarkerButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // ボタンクリック時にマーカーメニューを表示
                if (sender is System.Windows.Controls.Button button && button.ContextMenu != null)
                {
                    // Opens the marker menu under the button on left-click, as MapTypeButton_Click
                    // does for map types.
                    button.ContextMenu.PlacementTarget = button;
                    button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                    button.ContextMenu.IsOpen = true;
                }
            }
            catch (Exception ex) { AppLogger.Warn($"Error opening marker menu: {ex.Message}", ex); }
        }

        private void MarkerButton_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            UpdateMarkerMenuState();
        }

        #endregion

        #region OpenStreetMap / 地理院地図（Leaflet）

        public partial class GpsData
        {
            public double Latitude { get; set; }
            public double Longitude { get; set; }

            /// <summary>撮影方向（度）。ない場合は null</summary>
            public double? Direction { get; set; }
        }

        /// <summary>
        /// Google map types draw through ShowGpsOnGoogleMap; every other type (OpenStreetMap,
        /// GSI) gets the same page built on Leaflet, with its tile layer from GetTileLayerScript:
        /// the same marker data and kinds, hover popup, click, double click and drag callbacks.
        /// </summary>
        private void ShowGpsOnMap(List<GpsData> gpsDataList, bool preserveMapCenter)
        {
            // Google types take their own page and return before the empty-list check below.
            // ShowGpsOnGoogleMap runs without being awaited.
            if (_currentMapType.StartsWith("Google"))
            {
                _ = ShowGpsOnGoogleMap(gpsDataList, preserveMapCenter);
                return;
            }

            // A null or empty list, or a missing CoreWebView2, shows the no-location page instead.
            if (_mapWebView?.CoreWebView2 == null || gpsDataList == null || gpsDataList.Count == 0)
            {
                ShowNoGpsMessage();
                return;
            }

            // Rebuilt before the page loads, because the page's callbacks send only the file name,
            // and HandleMarkerMoved and MapWebView_NavigationCompleted look that name up in
            // _gpsDataCache.
            RebuildGpsDataCache(gpsDataList);
            string markersJs = BuildMarkerDataJs(gpsDataList);
            int mapMaxZoom = GetMaxZoomLevel(_currentMapType);
            // The stored zoom can exceed this type's limit, for instance after a combo box change,
            // so it is capped: 19 on a type whose maximum is 18 opens at 18.
            int effectiveZoom = Math.Min(_mapZoomLevel, mapMaxZoom);
            var (centerLatStr, centerLonStr) = GetMapCenter(gpsDataList, preserveMapCenter);
            string htmlLanguage = LocalizationHelper.JpEn("ja", "en");

            // The script reads each marker entry by position: 0 latitude, 1 longitude, 2 file
            // name, 3 number, 4 direction, 6 thumbnail image source. Icons are chosen in this
            // order: a direction arrow for ImgDirection when a direction exists, a name label for
            // FileName, the thumbnail for Thumbnail when one exists, and a numbered circle when
            // there is more than one marker. Otherwise the marker is Leaflet's default pin. File
            // names go through escapeHtml before entering HTML. The Ticks comment makes each page
            // string differ, and doubled braces are literal JavaScript and CSS braces.
            string mapHtml = $@"
<!DOCTYPE html>
<html lang='{htmlLanguage}'>
<head>
    <meta charset='UTF-8'>
    <meta name='viewport' content='width=device-width, initial-scale=1.0'>
    <!-- Cache buster: {DateTime.Now.Ticks} -->
    <link rel='stylesheet' href='https://unpkg.com/leaflet@1.9.4/dist/leaflet.css' />
    <script src='https://unpkg.com/leaflet@1.9.4/dist/leaflet.js'></script>
    <style>
        body {{ margin: 0; padding: 0; }}
        #map {{ width: 100%; height: 100vh; }}
        .number-marker {{ width: 26px; height: 26px; line-height: 26px; border-radius: 50%; background: #0078d4; border: 3px solid #ffffff; color: #ffffff; font: bold 14px Arial, sans-serif; text-align: center; box-shadow: 0 0 3px rgba(0,0,0,0.5); }}
        .file-name-marker {{ display: inline-block; white-space: nowrap; padding: 1px 4px; background: rgba(255,255,255,0.85); border: 1px solid #888888; border-radius: 3px; color: #303030; font: bold 12px Arial, sans-serif; }}
        .leaflet-div-icon {{ background: transparent; border: none; }}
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

        // 地図の初期化（maxZoomを超えないように制限）
        var map = L.map('map', {{ maxZoom: {mapMaxZoom}, doubleClickZoom: false }})
            .setView([{centerLatStr}, {centerLonStr}], {effectiveZoom});
{GetTileLayerScript()}

        // ズーム変更・地図移動イベント
        map.on('zoomend', function() {{
            chrome.webview.hostObjects.mapHost.MapZoomChanged(map.getZoom());
        }});
        map.on('moveend', function() {{
            var center = map.getCenter();
            chrome.webview.hostObjects.mapHost.MapCenterChanged(center.lat.toString(), center.lng.toString());
        }});

        // マーカーを追加
        markers.forEach(function(markerData) {{
            var lat = markerData[0];
            var lng = markerData[1];
            var fileName = markerData[2];
            var markerNumber = markerData[3];
            var direction = markerData[4];
            var thumbnailBase64 = markerData[6];

            var markerOptions = {{ draggable: true, title: fileName }};
            if (markerType === 'ImgDirection' && direction !== null) {{
                // 撮影方向マーカー
                markerOptions.icon = L.divIcon({{
                    html: '<svg width=""30"" height=""30"" viewBox=""0 0 30 30"" style=""transform: rotate(' + direction + 'deg);""><path d=""M15 2 L25 27 L15 21 L5 27 Z"" fill=""#0078d4"" fill-opacity=""0.8"" stroke=""#ffffff"" stroke-width=""2""/></svg>',
                    iconSize: [30, 30],
                    iconAnchor: [15, 15]
                }});
            }} else if (markerType === 'FileName') {{
                // ファイル名マーカー
                markerOptions.icon = L.divIcon({{
                    html: '<span class=""file-name-marker"">' + escapeHtml(fileName) + '</span>',
                    iconSize: null,
                    iconAnchor: [0, 10]
                }});
            }} else if (markerType === 'Thumbnail' && thumbnailBase64) {{
                // サムネイル画像マーカー
                markerOptions.icon = L.icon({{
                    iconUrl: thumbnailBase64,
                    iconSize: [80, 60],
                    iconAnchor: [40, 30]
                }});
            }} else if (markers.length > 1) {{
                // 複数選択時は番号付きマーカー
                markerOptions.icon = L.divIcon({{
                    html: '<div class=""number-marker"">' + markerNumber + '</div>',
                    iconSize: [32, 32],
                    iconAnchor: [16, 16]
                }});
            }}

            var marker = L.marker([lat, lng], markerOptions).addTo(map);

            // ホバー時の処理（サムネイル/ファイル名表示）
            var hoverHtml = '<div style=""font-family: Arial, sans-serif; text-align: center;"">';
            if (popupHoverThumbnail && thumbnailBase64) {{
                hoverHtml += '<img src=""' + thumbnailBase64 + '"" style=""max-width: 100px; max-height: 100px; display: block; margin: 0 auto;"" />';
            }}
            hoverHtml += '<p style=""margin: ' + (popupHoverThumbnail && thumbnailBase64 ? '4px' : '0') + ' auto 0 auto; font-size: 11px; white-space: nowrap;""><strong>' + escapeHtml(fileName) + '</strong></p></div>';
            marker.bindTooltip(hoverHtml, {{ direction: 'top', offset: [0, -12] }});

            // マーカークリック時に詳細情報を表示
            marker.on('click', function() {{
                if (popupClickExif) window.chrome.webview.hostObjects.sync.mapHost.ShowFileDetailsFromMarker(fileName);
            }});

            // マーカーダブルクリックで、関連アプリケーションでファイルを開く
            marker.on('dblclick', function() {{
                window.chrome.webview.hostObjects.sync.mapHost.OpenFileFromMarker(fileName);
            }});

            // ドラッグ終了イベント
            marker.on('dragend', function() {{
                var newPos = marker.getLatLng().wrap();
                chrome.webview.hostObjects.mapHost.MarkerMoved(fileName, newPos.lat.toString(), newPos.lng.toString());
            }});
        }});

        // マーカーの表示位置を調整（地図種別切り替え時は現在の位置を維持）
        var preserveMapCenter = {preserveMapCenter.ToString().ToLower()};
        if (!preserveMapCenter) {{
            if (markers.length === 1) {{
                map.setView([markers[0][0], markers[0][1]], Math.min({_mapZoomLevel}, {mapMaxZoom}));
            }} else if (markers.length > 1) {{
                map.fitBounds(markers.map(function(m) {{ return [m[0], m[1]]; }}), {{ padding: [40, 40] }});
            }}
        }}
    </script>
</body>
</html>";

            // On load, a click reports to mapHost only when popupClickExif is on, while a
            // double-click always does. Drag positions are wrapped into the -180 to 180 longitude
            // range before being sent. Unless preserveMapCenter is set, the view centers on a
            // single marker at the capped zoom or fits all markers with 40-pixel padding.
            _mapWebView.CoreWebView2.NavigateToString(mapHtml);
        }

        /// <summary>
        /// A marker was dragged on the map: after the user agrees, the new position is written
        /// into the photo through ExifTool and the list and details panel follow it. The map is
        /// drawn again keeping the view either way, so after a "no" or a failure the marker goes
        /// back to the position the file holds.
        /// </summary>
        internal async void HandleMarkerMoved(string fileName, string latitude, string longitude)
        {
            try
            {
                // Nothing is asked when the name is not in _gpsDataCache or a coordinate fails to
                // parse, but the redraw below still runs. The page builds these strings with
                // JavaScript toString, which uses a dot, hence the invariant parse.
                if (_gpsDataCache.TryGetValue(fileName, out GpsData? gpsData)
                    && double.TryParse(latitude, NumberStyles.Float, CultureInfo.InvariantCulture, out double lat)
                    && double.TryParse(longitude, NumberStyles.Float, CultureInfo.InvariantCulture, out double lng))
                {
                    // Shown to six decimals, for example 35.123456, 139.654321.
                    string position = $"{lat.ToString("F6", CultureInfo.InvariantCulture)}, {lng.ToString("F6", CultureInfo.InvariantCulture)}";
                    var answer = MessageBox.Show(
                        LocalizationHelper.JpEn($"{fileName} の位置情報を変更しますか？\n{position}", $"Change the location of {fileName}?\n{position}"),
                        aplTitle, MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (answer == MessageBoxResult.Yes)
                    {
                        string filePath = gpsData.FilePath;
                        // written is false when there is no ExifTool service, so the error message
                        // covers that case too. The write itself runs off the UI thread.
                        bool written = _exifToolService != null
                            && await Task.Run(() => _exifToolService.WriteGpsPosition(filePath, lat, lng));
                        if (written)
                        {
                            var item = ViewModel?.FileItems.FirstOrDefault(i => string.Equals(i.FullPath, filePath, StringComparison.OrdinalIgnoreCase));
                            if (item != null)
                            {
                                // The list row is updated in memory to match the file, using the
                                // same six-decimal text. The old address is cleared and looked up
                                // again only while addresses are shown.
                                item.HasGpsInfo = true;
                                item.Latitude = lat.ToString("F6", CultureInfo.InvariantCulture);
                                item.Longitude = lng.ToString("F6", CultureInfo.InvariantCulture);
                                item.Address = string.Empty;
                                if (ViewModel!.ShowAddress)
                                {
                                    _ = LoadAddressForItem(item);
                                }
                            }
                            // Selecting the moved file makes the location lookup in
                            // MapWebView_NavigationCompleted target it once the redraw's page has
                            // loaded.
                            _currentSelectedFileName = fileName;
                        }
                        else
                        {
                            MessageBox.Show(
                                LocalizationHelper.JpEn("位置情報を書き込めませんでした。", "Could not write the location."),
                                aplTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Error handling moved marker: " + ex.Message, ex);
            }

            // 地図を再描画（キャッシュはファイルから再構築される）してから詳細パネルを更新
            await UpdateMapWithCurrentFilesAsync(CancellationToken.None, preserveMapCenter: true);
            // Called after the awaited redraw, so the panel reads the cache as rebuilt from the
            // file.
            RefreshDetailsPanelForSelectedFile();
        }

        /// <summary>
        /// 日本語では日本語の地理院地図レイヤーを表示して英語版を隠し、それ以外の言語では英語版のみを表示する
        /// </summary>
        private void UpdateGsiMapMenuVisibility()
        {
            Visibility japanese = LocalizationHelper.IsJapanese ? Visibility.Visible : Visibility.Collapsed;
            foreach (var menuItem in new[] { GsiStandardMenuItem, GsiPaleMenuItem, GsiPhotoMenuItem, GsiBlankMenuItem, GsiHillshadeMenuItem, GsiSlopeMenuItem, GsiLandsatMenuItem })
            {
                menuItem.Visibility = japanese;
            }
            GsiEnglishMenuItem.Visibility = LocalizationHelper.IsJapanese ? Visibility.Collapsed : Visibility.Visible;
        }

        #endregion
    }
}
