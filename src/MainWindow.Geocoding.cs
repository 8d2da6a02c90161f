/*
 * Turns a photo's GPS coordinates into a readable address for the file list. LoadAddressForItem
 * parses the item's coordinates and looks in _locationCache under a key built from provider,
 * language and position. On a miss it calls GetAddressFromCoordinates and writes the result back
 * through the UI dispatcher. GetAddressFromCoordinates tries Google Geocoding when
 * UseGoogleGeocodingForAddress allows it and falls back to OpenStreetMap Nominatim, whose requests
 * are serialized by _nominatimSemaphore and spaced by _nominatimLastRequest.
 * ReloadAddressesForVisibleItems blanks the shown addresses so they are looked up again after the
 * provider changes.
 */
using System.Text;
using System.Text.Json;

namespace MapPhotoExplorer
{
    /// <summary>
    /// 住所ジオコーディング・エクスプローラーメニュー連携関連処理
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        #region Address Reverse Geocoding

        private void ReloadAddressesForVisibleItems()
        {
            try
            {
                if (ViewModel == null || !ViewModel.ShowAddress) return;

                // Clears Address on each non-folder item and raises AddressDisplay so the cells
                // empty at once, then hands refilling to LoadExifMetadataForVisibleItems.
                foreach (var item in ViewModel.FileItems)
                {
                    if (item.IsDirectory) continue;
                    item.Address = string.Empty;
                    item.OnPropertyChanged("AddressDisplay");
                }
                LoadExifMetadataForVisibleItems();
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error reloading addresses: {ex.Message}", ex);
            }
        }

        private async Task LoadAddressForItem(FileItem item)
        {
            if (string.IsNullOrEmpty(item.Latitude) || string.IsNullOrEmpty(item.Longitude)) return;
            try
            {
                // Coordinates are stored as strings and parsed with the invariant culture, so a
                // dot decimal works in any locale. Values that do not parse end the lookup
                // quietly.
                if (!double.TryParse(item.Latitude.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double lat) ||
                    !double.TryParse(item.Longitude.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double lon))
                    return;

                // 地図側とジオコーダーの種別が一致した場合のみAPIを利用（不一致は即OSMフォールバック）
                string providerKey = UseGoogleGeocodingForAddress() ? "google" : "osm";
                // Rounding to six decimals lets nearby readings share an entry: 35.1234567,
                // 139.1234564 in OSM mode gives addr_osm_<language>_35.123457,139.123456. Provider
                // and language are part of the key, so switching either never reuses the other's
                // address.
                string cacheKey = $"addr_{providerKey}_{LocalizationHelper.CurrentLanguage}_{lat:F6},{lon:F6}";

                if (_locationCache.TryGetValue(cacheKey, out string cachedAddress))
                {
                    // UIスレッドへ切り替えてプロパティを安全に書き込む
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        item.Address = cachedAddress;
                        item.OnPropertyChanged("AddressDisplay");
                    });
                    return;
                }

                string address = await GetAddressFromCoordinates(lat, lon);
                // An empty result is not cached, so a failed lookup is tried again the next time
                // the item loads.
                if (!string.IsNullOrEmpty(address))
                {
                    _locationCache[cacheKey] = address;

                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        item.Address = address;
                        item.OnPropertyChanged("AddressDisplay");
                    });
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error loading address for {item.FullPath}: {ex.Message}", ex);
            }
        }

        private bool UseGoogleGeocodingForAddress()
        {
            // 地図表示は Googleマップ、かつAPIキー設定済みの場合のみ逆ジオコーディングにも利用可
            return (_currentMapType.StartsWith("Google") && !string.IsNullOrEmpty(googleMapsApiKey));
        }

        /// <summary>
        /// Returns an empty string when neither service yields an address. A Google result that
        /// comes back empty falls through to Nominatim.
        /// </summary>
        private async Task<string> GetAddressFromCoordinates(double lat, double lon)
        {
            // Googleマップ+APIキー設定済みの場合のみGoogleで逆ジオコーディング
            if (UseGoogleGeocodingForAddress())
            {
                var googleAddress = await GetAddressFromGoogleGeocoding(lat, lon);
                if (!string.IsNullOrEmpty(googleAddress))
                    return googleAddress;
            }

            // OSM Nominatim（標準・1.1s間隔ポリシー、英語はURLパラメータ accept-language=en）
            try
            {
                string lang = LocalizationHelper.JpEn("ja", "en");
                string url = $"https://nominatim.openstreetmap.org/reverse?format=json&lat={lat.ToString(System.Globalization.CultureInfo.InvariantCulture)}&lon={lon.ToString(System.Globalization.CultureInfo.InvariantCulture)}&zoom=18&addressdetails=1&accept-language={lang}";

                // The semaphore lets one Nominatim request run at a time. Inside it, the delay
                // fills the gap since the last response up to NominatimMinIntervalMs: if the last
                // response came 400 ms ago, the wait is the interval minus 400 ms.
                await _nominatimSemaphore.WaitAsync();
                string responseString;
                try
                {
                    TimeSpan elapsed = DateTime.UtcNow - _nominatimLastRequest;
                    TimeSpan minInterval = TimeSpan.FromMilliseconds(NominatimMinIntervalMs);
                    if (elapsed < minInterval)
                        await Task.Delay(minInterval - elapsed);

                    responseString = await HttpClientProvider.Shared.GetStringAsync(url);
                    // The timestamp is set only after a response arrives, because a throwing
                    // GetStringAsync skips this line.
                    _nominatimLastRequest = DateTime.UtcNow;
                }
                finally
                {
                    // Released in finally, so a failed request does not leave later lookups
                    // waiting.
                    _nominatimSemaphore.Release();
                }

                using JsonDocument doc = JsonDocument.Parse(responseString);
                // Only display_name is read; a response without it ends in the empty-string
                // return.
                if (doc.RootElement.TryGetProperty("display_name", out JsonElement displayNameElement))
                {
                    return displayNameElement.GetString() ?? "";
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error getting address from coordinates: {ex.Message}", ex);
            }

            return "";
        }

        /// <summary>
        /// Returns formatted_address of the first result. It returns an empty string when the key
        /// is missing, the status is anything but OK, results is empty or the call throws.
        /// </summary>
        private async Task<string> GetAddressFromGoogleGeocoding(double lat, double lon)
        {
            try
            {
                if (string.IsNullOrEmpty(googleMapsApiKey))
                    return "";

                string lang = LocalizationHelper.JpEn("ja", "en");
                // Invariant formatting keeps dots in the coordinates, and the key is URL-escaped
                // before it goes into the query.
                string url = $"https://maps.googleapis.com/maps/api/geocode/json?latlng={lat.ToString(System.Globalization.CultureInfo.InvariantCulture)},{lon.ToString(System.Globalization.CultureInfo.InvariantCulture)}&language={lang}&key={Uri.EscapeDataString(googleMapsApiKey)}";

                string responseString = await HttpClientProvider.Shared.GetStringAsync(url);
                using JsonDocument doc = JsonDocument.Parse(responseString);
                JsonElement root = doc.RootElement;

                // res.status を取得
                JsonElement statusProp;
                bool hasStatus = root.TryGetProperty("status", out statusProp);
                if (hasStatus && statusProp.GetString() == "OK")
                {
                    JsonElement resultsProp;
                    if (root.TryGetProperty("results", out resultsProp) && resultsProp.GetArrayLength() > 0)
                    {
                        JsonElement firstResult = resultsProp[0];
                        JsonElement addressProp;
                        if (firstResult.TryGetProperty("formatted_address", out addressProp))
                        {
                            return addressProp.GetString() ?? "";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error getting address from Google Geocoding: {ex.Message}", ex);
            }

            return "";
        }

        #endregion
    }
}
