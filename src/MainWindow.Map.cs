using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;
using System.Windows.Media.Imaging;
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

        /// <summary>
        /// Creates the map WebView2 with localAppFolder as its data folder, serves that folder
        /// under the host name MapFiles, and exposes the mapHost object to page script. On failure
        /// only a message is shown, and CoreWebView2 stays null, which the other map methods check.
        /// </summary>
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

                var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, localAppFolder, null);
                // Must finish before CoreWebView2 is used below.
                await _mapWebView.EnsureCoreWebView2Async(env);

                _mapWebView.CoreWebView2.SetVirtualHostNameToFolderMapping("MapFiles", localAppFolder, Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);

                _mapWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                _mapWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                _mapWebView.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;

                _mapHostObject = new MapHostObject(this);
                _mapWebView.CoreWebView2.AddHostObjectToScript("mapHost", _mapHostObject);

                _mapWebView.NavigationCompleted += MapWebView_NavigationCompleted;

                _mapWebView.CoreWebView2.WebMessageReceived += (s, e) => { };

                // Until a file is selected, the map area shows the no-GPS text.
                ShowNoGpsMessage();
            }
            catch (Exception ex)
            {
                MessageBox.Show(LocalizationHelper.JpEn($"WebView2ランタイムの初期化に失敗しました。\n{ex.Message}\n\nMicrosoft Edge WebView2 Runtimeをインストールしてください。", $"Failed to initialize WebView2 runtime.\n{ex.Message}\n\nPlease install Microsoft Edge WebView2 Runtime."),
                    aplTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// After every navigation, the selected file's position is sent to the page for the current
        /// map type. Types starting with "Google" or "Gsi" have their own call; all others are
        /// treated as OSM.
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
                    FetchOsmLocation(gpsData.Latitude, gpsData.Longitude);
                }
            }
        }

        private void ShowNoGpsMessage()
        {
            if (_mapWebView?.CoreWebView2 != null)
            {
                string noGpsMessage = LocalizationHelper.UI.NoGpsInfo;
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
        /// Waits until the loading page has rendered, or TypeAheadTimeoutMs has passed, whichever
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

                var tcs = new TaskCompletionSource<bool>();
                EventHandler<Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs>? handler = null;
                handler = (s, e) =>
                {
                    // The handler removes itself, so repeated calls do not pile up handlers.
                    _mapWebView.CoreWebView2.NavigationCompleted -= handler;
                    tcs.TrySetResult(true);
                };
                _mapWebView.CoreWebView2.NavigationCompleted += handler;
                _mapWebView.CoreWebView2.NavigateToString(html);

                await Task.WhenAny(tcs.Task, Task.Delay(TypeAheadTimeoutMs));
            }
        }

        /// <summary>
        /// The item's Tag becomes the map type. The zoom is recalculated (skipZoom false).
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
                        _currentMapType = tag;
                        UpdateMapWithSelectedFiles(skipZoom: false);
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
                    button.ContextMenu.PlacementTarget = button;
                    button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                    button.ContextMenu.IsOpen = true;
                }
            }
            catch (Exception ex) { AppLogger.Warn($"Error opening map type menu: {ex.Message}", ex); }
        }

        /// <summary>
        /// Check marks are refreshed each time the menu opens, so they match the current type.
        /// </summary>
        private void MapTypeButton_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            UpdateMapTypeMenuState();
        }

        /// <summary>
        /// The zoom is clamped before switching, so the new map is never asked for a level above
        /// its maximum. The previous type is kept for the comparisons below.
        /// </summary>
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

                    // skipZoom true keeps the current view zoom across a type change.
                    UpdateMapWithSelectedFiles(skipZoom: true);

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

        private void UpdateMapTypeButton(string mapType, string displayText)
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

        /// <summary>
        /// Exactly one item is checked when _currentMapType matches a known tag, and none
        /// otherwise. Menu items not yet created are skipped.
        /// </summary>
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
    }
}
