/*
 * Shows and maintains the photo details panel and the main window's menus. It fills in addresses
 * by reverse geocoding inside the WebView2 map page, where the page reports each result back
 * through the mapHost host object. It also syncs a photo's file timestamps to its Exif shooting
 * time, copies the panel's contents to the clipboard, and handles marker clicks that come from
 * JavaScript. It handles the settings and about dialogs, including the UI refresh after a language
 * change. The methods share _currentSelectedFileName, _gpsDataCache, _locationCache and
 * _currentMapType, so a marker click first sets the selected file, then refreshes the panel, then
 * starts the address fetch that fits the current map type.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Window = System.Windows.Window;
using Microsoft.Win32;

namespace MapPhotoExplorer
{
    public partial class MainWindow : Window
    {
        // Google Maps のジオコーダーで住所を取得する
        private async Task FetchGoogleLocation(double lat, double lng)
        {
            // Asks the Google Maps Geocoder already loaded in the map page for an address. The
            // answer does not come back from ExecuteScriptAsync; the page's callback passes it to
            // mapHost.UpdateLocationCache, tagged 'google' and keyed by the same "lat,lng" text.
            try
            {
                // The key is the coordinates joined by a comma, so 35.68 and 139.76 give
                // "35.68,139.76" and the cache key "google_35.68,139.76".
                string locationKey = $"{lat},{lng}";
                string cacheKey = "google_" + locationKey;
                // A coordinate pair that already has a Google entry is not geocoded again.
                if (_locationCache.ContainsKey(cacheKey))
                {
                    return;
                }

                // WebView2 の初期化を最大2秒待つ
                for (int waitAttempts = 0; (_mapWebView == null || _mapWebView.CoreWebView2 == null) && waitAttempts < 20; waitAttempts++)
                {
                    await Task.Delay(100);
                }

                // The loop above waits for at most 20 × 100 ms, about 2 seconds. If the view is
                // still not ready, the method returns quietly and nothing is fetched or reported.
                if (_mapWebView != null && _mapWebView.CoreWebView2 != null)
                {
                    // These texts are chosen in C# and pasted into the script as single-quoted
                    // JavaScript literals. The page then reports them in the current UI language.
                    string language = LocalizationHelper.JpEn("ja", "en");
                    string unableText = LocalizationHelper.JpEn("取得できませんでした", "Unable to retrieve");
                    string apiNotLoadedText = LocalizationHelper.JpEn("取得できませんでした（APIが読み込まれていません）", "Unable to retrieve (API not loaded)");
                    string errorText = LocalizationHelper.JpEn("取得できませんでした（エラー）", "Unable to retrieve (Error)");

                    // The coordinates are formatted with InvariantCulture because they become
                    // JavaScript number literals, and a comma decimal separator would split the
                    // object literal. Each outcome (address found, geocode status not OK, API
                    // never loaded, thrown error) ends in exactly one UpdateLocationCache call. A
                    // failed geocode reports the unable text with the status appended.
                    string script = $@"
                        (async function() {{
                            try {{
                                // Google Maps APIが読み込まれるまで待つ（最大5秒）
                                var checkInterval = 100; // 100ms間隔でチェック
                                var maxAttempts = 50; // 最大5秒（100ms × 50回）
                                var attempts = 0;

                                async function waitForGoogleMaps() {{
                                    if (typeof google !== 'undefined' && typeof google.maps !== 'undefined' && typeof google.maps.Geocoder !== 'undefined') {{
                                        // Google Maps APIが読み込まれた
                                        var geocoder = new google.maps.Geocoder();
                                        var latLng = {{ lat: {lat.ToString(CultureInfo.InvariantCulture)}, lng: {lng.ToString(CultureInfo.InvariantCulture)} }};

                                        geocoder.geocode({{ location: latLng, language: '{language}' }}, async function(results, status) {{
                                            console.log('Geocode status: ' + status);
                                            if (status === 'OK' && results[0]) {{
                                                console.log('Address found: ' + results[0].formatted_address);
                                                try {{
                                                    await chrome.webview.hostObjects.mapHost.UpdateLocationCache('google', '{locationKey}', results[0].formatted_address);
                                                }} catch (e) {{
                                                    console.error('Failed to call UpdateLocationCache:', e);
                                                }}
                                            }} else {{
                                                console.error('Geocode failed with status: ' + status);
                                                try {{
                                                    await chrome.webview.hostObjects.mapHost.UpdateLocationCache('google', '{locationKey}', '{unableText}（' + status + '）');
                                                }} catch (e) {{
                                                    console.error('Failed to call UpdateLocationCache:', e);
                                                }}
                                            }}
                                        }});
                                    }} else {{
                                        attempts++;
                                        if (attempts < maxAttempts) {{
                                            // まだ読み込まれていない場合は、再度チェック
                                            setTimeout(waitForGoogleMaps, checkInterval);
                                        }} else {{
                                            // タイムアウト
                                            console.error('Google Maps API not loaded after timeout');
                                            try {{
                                                await chrome.webview.hostObjects.mapHost.UpdateLocationCache('google', '{locationKey}', '{apiNotLoadedText}');
                                            }} catch (e) {{
                                                console.error('Failed to call UpdateLocationCache:', e);
                                            }}
                                        }}
                                    }}
                                }}

                                // 最初のチェックを開始
                                await waitForGoogleMaps();
                            }} catch (error) {{
                                console.error('Error in FetchGoogleLocation: ' + error.message);
                                try {{
                                    await chrome.webview.hostObjects.mapHost.UpdateLocationCache('google', '{locationKey}', '{errorText}');
                                }} catch (e) {{
                                    console.error('Failed to call UpdateLocationCache:', e);
                                }}
                            }}
                        }})();
                    ";
                    // This returns once the script has been started, not when the geocode callback
                    // fires. Callers that discard this task never wait for the address.
                    await _mapWebView.ExecuteScriptAsync(script);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the fire-and-forget calls in
                // ShowFileDetailsFromMarker never leave a faulted task unobserved.
                AppLogger.Warn("Error fetching Google location: " + ex.Message, ex);
            }
        }

        // 国土地理院の逆ジオコーダーで住所を取得する
        private async Task FetchGsiLocation(double lat, double lng)
        {
            // Reverse geocodes through the GSI web service, using fetch in the map page. Like the
            // Google path, it reports through UpdateLocationCache, here tagged 'gsi', with the
            // same "lat,lng" key.
            try
            {
                string locationKey = $"{lat},{lng}";
                string cacheKey = "gsi_" + locationKey;
                if (_locationCache.ContainsKey(cacheKey))
                {
                    return;
                }

                // Unlike the Google path, this does not wait for WebView2 to initialise. If
                // CoreWebView2 is not ready yet, the call does nothing.
                if (_mapWebView != null && _mapWebView.CoreWebView2 != null)
                {
                    string unableText = LocalizationHelper.JpEn("取得できませんでした", "Unable to retrieve");
                    // The address is the lv01Nm field, taken only when results.muniCd is present.
                    // A missing field, a failed request or a body that is not JSON all report the
                    // localized unable text, so every call ends in a report.
                    string script = $@"
                        (function() {{
                            fetch('https://mreversegeocoder.gsi.go.jp/reverse-geocoder/LonLatToAddress?lat={lat.ToString(CultureInfo.InvariantCulture)}&lon={lng.ToString(CultureInfo.InvariantCulture)}')
                                .then(response => response.json())
                                .then(data => {{
                                    var location = '{unableText}';
                                    if (data.results && data.results.muniCd) {{
                                        location = data.results.lv01Nm || '{unableText}';
                                    }}
                                    chrome.webview.hostObjects.mapHost.UpdateLocationCache('gsi', '{locationKey}', location);
                                }})
                                .catch(error => {{
                                    chrome.webview.hostObjects.mapHost.UpdateLocationCache('gsi', '{locationKey}', '{unableText}');
                                }});
                        }})();
                    ";
                    await _mapWebView.ExecuteScriptAsync(script);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Error fetching GSI location: " + ex.Message, ex);
            }
        }

        // 詳細情報がない場合の表示
        private void ShowNoDetailInfo(string message = null)
        {
            // Marshals to the UI thread, so background code can call it. Every detail section and
            // both buttons are hidden, leaving only the no-info text.
            Dispatcher.Invoke(() =>
            {
                DetailsPanelFileNameBorder.Visibility = Visibility.Collapsed;
                DetailsPanelExifHeader.Visibility = Visibility.Collapsed;
                DetailsPanelExifTable.Visibility = Visibility.Collapsed;
                DetailsPanelFileInfoHeader.Visibility = Visibility.Collapsed;
                DetailsPanelFileInfoTable.Visibility = Visibility.Collapsed;
                SaveFileInfoButton.Visibility = Visibility.Collapsed;
                CopyDetailsButton.Visibility = Visibility.Collapsed;
                DetailsPanelLocationHeader.Visibility = Visibility.Collapsed;
                DetailsPanelLocationTable.Visibility = Visibility.Collapsed;
                DetailsPanelLocationLoading.Visibility = Visibility.Collapsed;
                // With no message, the default text says there is no GPS information.
                DetailsPanelNoInfo.Text = message ?? LocalizationHelper.UI.NoGpsInfo;
                DetailsPanelNoInfo.Visibility = Visibility.Visible;
            });
        }

        // 撮影日時とファイル日時が異なる場合のみ保存ボタンを有効化
        private void UpdateSyncToShootingDateButtonState()
        {
            try
            {
                // The button is disabled first, so each early return below (no selection, no
                // cached data, no shooting time) leaves it disabled.
                SaveFileInfoButton.IsEnabled = false;

                if (string.IsNullOrEmpty(_currentSelectedFileName))
                {
                    return;
                }

                if (!_gpsDataCache.TryGetValue(_currentSelectedFileName, out GpsData gpsData))
                {
                    return;
                }

                string shootingDate = gpsData.DateTime;
                if (string.IsNullOrEmpty(shootingDate))
                {
                    return;
                }

                string creationTime = FileCreationTimeTextBox.Text.Trim();
                string lastWriteTime = FileLastWriteTimeTextBox.Text.Trim();
                // The values are compared as plain text, so the text boxes must show times in the
                // same format as GpsData.DateTime. If either the created or the modified time
                // differs, the button is enabled; it stays disabled only when both match.
                if (shootingDate != creationTime || shootingDate != lastWriteTime)
                {
                    SaveFileInfoButton.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Error updating button state: " + ex.Message, ex);
            }
        }

        // ファイルの作成日時・更新日時を撮影日時に合わせる
        private void SaveFileInfoButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each precondition has its own error box and stops the sync: a selected file,
                // cached data for it, an existing file path, a shooting time, and a parsable
                // format.
                if (string.IsNullOrEmpty(_currentSelectedFileName))
                {
                    MessageBox.Show(LocalizationHelper.ErrorMessages.NoFileSelected, LocalizationHelper.ErrorMessages.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (!_gpsDataCache.TryGetValue(_currentSelectedFileName, out GpsData gpsData))
                {
                    MessageBox.Show(LocalizationHelper.ErrorMessages.FileInfoNotAvailable, LocalizationHelper.ErrorMessages.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                string filePath = gpsData.FilePath;
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                {
                    MessageBox.Show(LocalizationHelper.ErrorMessages.FileNotFoundError, LocalizationHelper.ErrorMessages.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                string shootingDate = gpsData.DateTime;
                if (string.IsNullOrEmpty(shootingDate))
                {
                    MessageBox.Show(LocalizationHelper.ErrorMessages.NoExifDateTime, LocalizationHelper.ErrorMessages.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Only the exact form "yyyy/MM/dd HH:mm:ss" is accepted. With DateTimeStyles.None
                // the parsed value is of unspecified kind, and the File time setters treat that as
                // local time.
                if (!DateTime.TryParseExact(shootingDate, "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime shootingDateTime))
                {
                    MessageBox.Show(LocalizationHelper.ErrorMessages.InvalidDateTimeFormat, LocalizationHelper.ErrorMessages.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Any answer other than Yes, including closing the box, cancels before the file is
                // touched.
                if (MessageBox.Show(LocalizationHelper.ErrorMessages.ConfirmSyncToPhotoDate(shootingDate), LocalizationHelper.ErrorMessages.ConfirmTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }

                // This inner try separates file-system failures, such as access denied, from the
                // outer catch, which handles unexpected errors and logs them.
                try
                {
                    File.SetCreationTime(filePath, shootingDateTime);
                    File.SetLastWriteTime(filePath, shootingDateTime);
                    MessageBox.Show(LocalizationHelper.ErrorMessages.SyncToPhotoDateSuccess, LocalizationHelper.ErrorMessages.SuccessTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                    // The panel is reloaded so the file time boxes show the new timestamps.
                    RefreshDetailsPanelForSelectedFile();
                }
                catch (UnauthorizedAccessException)
                {
                    MessageBox.Show(LocalizationHelper.ErrorMessages.FileAccessDenied, LocalizationHelper.ErrorMessages.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(LocalizationHelper.ErrorMessages.UpdateFileInfoError(ex.Message), LocalizationHelper.ErrorMessages.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Exceptions here are both logged and shown, unlike the helpers, which only log.
                AppLogger.Warn("Error syncing to shooting date: " + ex.Message, ex);
                MessageBox.Show(LocalizationHelper.ErrorMessages.UnexpectedError(ex.Message), LocalizationHelper.ErrorMessages.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // 住所取得中の表示
        private void ShowLocationLoading(string locationHeader)
        {
            // Shows the header text and the loading indicator, and hides the old address table
            // until results arrive.
            Dispatcher.Invoke(() =>
            {
                DetailsPanelLocationHeader.Text = locationHeader;
                DetailsPanelLocationHeader.Visibility = Visibility.Visible;
                DetailsPanelLocationTable.Visibility = Visibility.Collapsed;
                DetailsPanelLocationLoading.Visibility = Visibility.Visible;
            });
        }

        // Exif情報グリッドから項目名と値を取得
        private Dictionary<string, string> GetExifInfoFromGrid()
        {
            // Rebuilds key/value pairs from the Exif grid, where each row has a Border holding a
            // TextBox in column 0 (the name) and in column 1 (the value).
            var result = new Dictionary<string, string>();
            try
            {
                if (ExifInfoGrid.Children.Count == 0)
                {
                    return result;
                }

                // For every row, all children are scanned, so the cost is rows × children.
                // Children that are not a Border wrapping a TextBox are ignored.
                for (int row = 0; row < ExifInfoGrid.RowDefinitions.Count; row++)
                {
                    string key = "";
                    string value = "";
                    foreach (UIElement child in ExifInfoGrid.Children)
                    {
                        if (child is Border border && Grid.GetRow(border) == row && border.Child is TextBox textBox)
                        {
                            int column = Grid.GetColumn(border);
                            if (column == 0)
                            {
                                key = textBox.Text;
                            }
                            else if (column == 1)
                            {
                                value = textBox.Text;
                            }
                        }
                    }

                    // Rows with an empty name are left out. Rows that have a name but no value
                    // cell get an empty string.
                    if (!string.IsNullOrEmpty(key))
                    {
                        // The indexer overwrites, so if two rows share a name, the later row's
                        // value wins.
                        result[key] = value;
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception the pairs gathered so far are returned, not an empty dictionary.
                AppLogger.Warn("Error getting exif info: " + ex.Message, ex);
            }
            return result;
        }

        // 取得情報グリッドから項目名と値を取得
        private Dictionary<string, string> GetLocationInfoFromGrid()
        {
            // Same row-by-column scan as GetExifInfoFromGrid, with the same rules for empty names
            // and duplicates, applied to the location grid.
            var result = new Dictionary<string, string>();
            try
            {
                if (LocationInfoGrid.Children.Count == 0)
                {
                    return result;
                }

                for (int row = 0; row < LocationInfoGrid.RowDefinitions.Count; row++)
                {
                    string key = "";
                    string value = "";
                    foreach (UIElement child in LocationInfoGrid.Children)
                    {
                        if (child is Border border && Grid.GetRow(border) == row && border.Child is TextBox textBox)
                        {
                            int column = Grid.GetColumn(border);
                            if (column == 0)
                            {
                                key = textBox.Text;
                            }
                            else if (column == 1)
                            {
                                value = textBox.Text;
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(key))
                    {
                        result[key] = value;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Error getting location info: " + ex.Message, ex);
            }
            return result;
        }

        // 詳細情報をクリップボードにコピー
        private void CopyDetailsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The text is built in a fixed order: file name, Exif section, file times,
                // location section. Each part is added only when it has content, and a blank line
                // follows each part except the last.
                var sb = new StringBuilder();

                if (!string.IsNullOrEmpty(_currentSelectedFileName))
                {
                    sb.AppendLine($"{_currentSelectedFileName}");
                    sb.AppendLine();
                }

                var exifInfo = GetExifInfoFromGrid();
                if (exifInfo.Count > 0)
                {
                    sb.AppendLine(LocalizationHelper.JpEn("【Exif情報】", "[Exif Info]"));
                    foreach (var item in exifInfo)
                    {
                        sb.AppendLine($"{item.Key}: {item.Value}");
                    }
                    sb.AppendLine();
                }

                // The file section appears if either time box has text, and then lists only the
                // non-empty times.
                if (!string.IsNullOrEmpty(FileCreationTimeTextBox.Text) || !string.IsNullOrEmpty(FileLastWriteTimeTextBox.Text))
                {
                    sb.AppendLine(LocalizationHelper.JpEn("【ファイル情報】", "[File Info]"));
                    if (!string.IsNullOrEmpty(FileCreationTimeTextBox.Text))
                    {
                        sb.AppendLine(LocalizationHelper.JpEn("作成日時: " + FileCreationTimeTextBox.Text, "Created: " + FileCreationTimeTextBox.Text));
                    }
                    if (!string.IsNullOrEmpty(FileLastWriteTimeTextBox.Text))
                    {
                        sb.AppendLine(LocalizationHelper.JpEn("更新日時: " + FileLastWriteTimeTextBox.Text, "Modified: " + FileLastWriteTimeTextBox.Text));
                    }
                    sb.AppendLine();
                }

                var locationInfo = GetLocationInfoFromGrid();
                if (locationInfo.Count > 0)
                {
                    // The location section is titled with the panel's current location header in
                    // brackets. The fixed fallback title is used only when that header is empty.
                    string locationHeader = DetailsPanelLocationHeader.Text;
                    if (!string.IsNullOrEmpty(locationHeader))
                    {
                        sb.AppendLine($"【{locationHeader}】");
                    }
                    else
                    {
                        sb.AppendLine(LocalizationHelper.JpEn("【取得情報】", "[Location Info]"));
                    }
                    foreach (var item in locationInfo)
                    {
                        sb.AppendLine($"{item.Key}: {item.Value}");
                    }
                }

                // If nothing was gathered, the clipboard is left untouched and the button shows no
                // feedback.
                if (sb.Length > 0)
                {
                    Clipboard.SetText(sb.ToString());

                    // 一時的にボタン表示を変更
                    CopyDetailsButton.Content = LocalizationHelper.JpEn("コピーしました！", "Copied!");
                    // Each click starts its own one-shot timer, which stops itself after its first
                    // tick, 1.5 seconds later.
                    var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
                    timer.Tick += (s, ev) =>
                    {
                        // The button's own text, not what it showed at the click, which may
                        // already be "Copied!" after a second click.
                        CopyDetailsButton.Content = LocalizationHelper.UI.CopyToClipboard;
                        timer.Stop();
                    };
                    timer.Start();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Error copying details: " + ex.Message, ex);
                MessageBox.Show(LocalizationHelper.JpEn("詳細情報のコピーに失敗しました。", "Failed to copy details."), LocalizationHelper.ErrorMessages.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // マーカーから詳細情報を表示（JavaScriptから呼び出される）
        public void ShowFileDetailsFromMarker(string fileName)
        {
            try
            {
                // Called from the map page's JavaScript, so all work is marshalled to the UI
                // thread. The selected file is stored first because
                // RefreshDetailsPanelForSelectedFile reads it.
                Dispatcher.Invoke(() =>
                {
                    _currentSelectedFileName = fileName;

                    if (DetailsPanel.Visibility != Visibility.Visible)
                    {
                        DetailsPanel.Visibility = Visibility.Visible;
                        DetailsPanelSplitter.Visibility = Visibility.Visible;
                        // 隠したときに 0 にした列を、メニューの「表示」と同じ幅に戻す
                        MapPanel.ColumnDefinitions[2].Width = new GridLength(350);
                        MapPanel.ColumnDefinitions[2].MinWidth = 250;
                        if (DetailsMenuItem != null)
                        {
                            DetailsMenuItem.IsChecked = true;
                        }
                    }

                    // The panel is refreshed before the address fetch starts, so it shows the
                    // file's data while the address loads.
                    RefreshDetailsPanelForSelectedFile();

                    if (_gpsDataCache.TryGetValue(fileName, out GpsData gpsData))
                    {
                        // Built the same way as the fetch methods' keys, so the prefixed cache
                        // checks here match the entries those methods test.
                        string locationKey = $"{gpsData.Latitude},{gpsData.Longitude}";
                        // The map type prefix picks the address source. "Google…" goes to the
                        // Google geocoder, "Gsi…" goes to GSI, and every other type falls through
                        // to OpenStreetMap.
                        if (_currentMapType.StartsWith("Google"))
                        {
                            if (!_locationCache.ContainsKey("google_" + locationKey))
                            {
                                // The tasks are discarded on purpose. The Google and GSI fetch
                                // methods catch and log their own exceptions.
                                _ = FetchGoogleLocation(gpsData.Latitude, gpsData.Longitude);
                            }
                        }
                        else if (_currentMapType.StartsWith("Gsi"))
                        {
                            if (!_locationCache.ContainsKey("gsi_" + locationKey))
                            {
                                _ = FetchGsiLocation(gpsData.Latitude, gpsData.Longitude);
                            }
                        }
                        else if (!_locationCache.ContainsKey("osm_" + locationKey))
                        {
                            _ = LoadOsmLocationForCoordinatesAsync(gpsData.Latitude, gpsData.Longitude);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Error showing file details from marker: " + ex.Message, ex);
            }
        }

        // マーカーからファイルを既定のアプリで開く（JavaScriptから呼び出される）
        public void OpenFileFromMarker(string fileName)
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    // The file opens only when the cache has a non-empty path for this name. An
                    // unknown name is logged, not shown to the user.
                    if (_gpsDataCache.TryGetValue(fileName, out GpsData gpsData) && !string.IsNullOrEmpty(gpsData.FilePath))
                    {
                        OpenPathInDefaultApp(gpsData.FilePath);
                        return;
                    }
                    AppLogger.Warn("OpenFileFromMarker: file path not found for '" + fileName + "'", null);
                });
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Error opening file from marker: " + ex.Message, ex);
            }
        }

        // マップ種別からプロバイダー名を取得
        private string GetMapProvider(string mapType)
        {
            // Checked in order by prefix. Note that "GoogleMap" is required here, while
            // ShowFileDetailsFromMarker only tests "Google". Any type matching no prefix gives
            // "Unknown".
            if (mapType.StartsWith("GoogleMap"))
            {
                return "Google";
            }
            if (mapType.StartsWith("Gsi"))
            {
                return "Gsi";
            }
            if (mapType.StartsWith("Osm"))
            {
                return "Osm";
            }
            return "Unknown";
        }

        // 設定ダイアログを表示
        private void SettingsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The drop-down menu is closed first so it does not stay open behind the modal
                // dialog.
                if (DropDownContextMenu != null && DropDownContextMenu.IsOpen)
                {
                    DropDownContextMenu.IsOpen = false;
                }

                var settingsWindow = new SettingsWindow(this);
                // ShowDialog returns a nullable bool, so false and null both count as cancelled
                // and skip all follow-up.
                if (settingsWindow.ShowDialog() != true)
                {
                    return;
                }

                // Only an API key change flushes the settings scheduler and then saves the
                // settings, in that order.
                if (settingsWindow.ApiKeyChanged)
                {
                    _settingsScheduler.Flush();
                    SaveSettings();
                }

                if (settingsWindow.LanguageChanged)
                {
                    // The map type is switched before RefreshUI, so the map redraw inside
                    // RefreshUI uses the type that matches the new language.
                    ApplyLanguageChangeToMapType();
                    RefreshUI();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Error showing settings dialog: " + ex.Message, ex);
                MessageBox.Show(LocalizationHelper.JpEn("設定ダイアログの表示中にエラーが発生しました。", "An error occurred while showing the settings dialog."), aplTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // バージョン情報ダイアログを表示
        private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Owner ties the modal dialog to this window.
                new AboutWindow { Owner = this }.ShowDialog();
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Error showing about dialog: " + ex.Message, ex);
                MessageBox.Show(LocalizationHelper.JpEn("バージョン情報ダイアログの表示中にエラーが発生しました。", "An error occurred while showing the about dialog."), aplTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // 言語変更に合わせて地理院地図の種別を切り替える
        private void ApplyLanguageChangeToMapType()
        {
            // In Japanese, GsiEnglish becomes GsiStandard. In English, any of the seven listed
            // Japanese GSI styles becomes GsiEnglish. Google and OSM types are never changed.
            if (LocalizationHelper.IsJapanese)
            {
                if (_currentMapType == "GsiEnglish")
                {
                    _currentMapType = "GsiStandard";
                    UpdateMapTypeMenuState();
                }
            }
            else if (_currentMapType == "GsiStandard" || _currentMapType == "GsiPale" || _currentMapType == "GsiPhoto" || _currentMapType == "GsiBlank" || _currentMapType == "GsiHillshade" || _currentMapType == "GsiSlope" || _currentMapType == "GsiLandsat")
            {
                // The original style is not remembered. GsiPale becomes GsiEnglish, and switching
                // back to Japanese gives GsiStandard, not GsiPale. The menu state is updated only
                // when the type actually changes.
                _currentMapType = "GsiEnglish";
                UpdateMapTypeMenuState();
            }
        }

        // 言語変更後にUI全体を更新
        private void RefreshUI()
        {
            try
            {
                // Re-applies localized text across the window after a language change. View-model
                // strings come first, then tooltips, labels, menus and list headers. It ends with
                // a map redraw and an address reload for the visible items.
                if (DataContext is MainViewModel viewModel)
                {
                    viewModel.RefreshAllUIStrings();
                }

                SetupTooltipsForLocalization();
                InitializeLocalizedUI();
                UpdateGsiMapMenuVisibility();

                if (MapTypeButtonText != null)
                {
                    MapTypeButtonText.Text = LocalizationHelper.UI.MapTypeButton;
                }

                UpdateFileInfoPanelLabels();
                UpdateFileCountDisplay();
                UpdateDropDownMenuItems();
                UpdateMapMessage();
                UpdateListViewHeaders();
                RefreshDetailsPanelForSelectedFile();
                // The map redraw is started without awaiting it and with a default token, so it
                // cannot be cancelled from here. The address reload is called right after it
                // starts.
                _ = UpdateMapWithCurrentFilesAsync(default(CancellationToken));
                ReloadAddressesForVisibleItems();
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Error refreshing UI: " + ex.Message, ex);
            }
        }

        // ListViewのヘッダーを再設定
        private void UpdateListViewHeaders()
        {
            try
            {
                // アイコン表示中は一覧を詳細表示にしない
                if (ViewModel != null && FileListView != null && ViewModel.CurrentViewMode == ViewMode.Details)
                {
                    GridView detailView = ViewModel.DetailView;
                    // Clearing View before assigning the same GridView again makes WPF see a
                    // change, since re-setting an identical value raises no change. That rebuilds
                    // the headers with the new language's text.
                    FileListView.View = null;
                    FileListView.View = detailView;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Error updating ListView headers: " + ex.Message, ex);
            }
        }

        // ドロップダウンメニューの表示文字列を更新
        private void UpdateDropDownMenuItems()
        {
            try
            {
                // Each menu item is null-checked so the method can run before the menu exists.
                if (SettingsMenuItem != null)
                {
                    SettingsMenuItem.Header = LocalizationHelper.UI.Settings;
                }
                if (AboutMenuItem != null)
                {
                    AboutMenuItem.Header = LocalizationHelper.UI.About;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Error updating dropdown menu items: " + ex.Message, ex);
            }
        }

        // マップ上のメッセージを更新
        private void UpdateMapMessage()
        {
            try
            {
                // The no-GPS message is shown when nothing is selected, when the selection is not
                // a FileItem, or when the selected file has no GPS. A selected file that has GPS
                // leaves the map as it is.
                if (FileListView?.SelectedItem is FileItem selectedItem)
                {
                    if (!selectedItem.HasGpsInfo)
                    {
                        ShowNoGpsMessage();
                    }
                }
                else
                {
                    ShowNoGpsMessage();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Error updating map message: " + ex.Message, ex);
            }
        }

        // ファイル数の表示を更新
        private void UpdateFileCountDisplay()
        {
            try
            {
                if (ViewModel != null)
                {
                    // Directories are left out of both counts. For example, 10 items with 2
                    // folders and 5 photos with GPS give FormatFileCount(8, 5).
                    int fileCount = ViewModel.FileItems.Count(f => !f.IsDirectory);
                    int gpsFileCount = ViewModel.FileItems.Count(f => !f.IsDirectory && f.HasGpsInfo);
                    FileCountTextBlock.Text = LocalizationHelper.FormatFileCount(fileCount, gpsFileCount);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Error updating file count display: " + ex.Message, ex);
            }
        }
    }
}
