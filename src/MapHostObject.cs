/*
 * Passes calls from a COM client on to the main window: each public method hands its arguments to
 * a MainWindow field or method. Zoom, centre, marker-moved and cache updates go through the
 * window's dispatcher with a blocking Invoke, so the caller waits until the window has applied
 * them. The two marker-file methods call the window directly instead.
 */
using System.Runtime.InteropServices;

namespace MapPhotoExplorer;

[ClassInterface(ClassInterfaceType.AutoDual)]
[ComVisible(true)]
public class MapHostObject
{
    private readonly MainWindow _mainWindow;

    public MapHostObject(MainWindow mainWindow)
    {
        _mainWindow = mainWindow;
    }

    /// <summary>
    /// 地図のズームレベル変更を通知
    /// </summary>
    public void MapZoomChanged(int zoomLevel)
    {
        _mainWindow.Dispatcher.Invoke(() =>
        {
            _mainWindow._mapZoomLevel = zoomLevel;
        });
    }

    /// <summary>
    /// 地図の中心位置変更を通知
    /// </summary>
    public void MapCenterChanged(string latitude, string longitude)
    {
        _mainWindow.Dispatcher.Invoke(() =>
        {
            // Latitude and longitude are stored as the strings passed in; no parsing happens here.
            _mainWindow._mapLatitude = latitude;
            _mainWindow._mapLongitude = longitude;
        });
    }

    /// <summary>
    /// マーカーが移動された際の処理
    /// </summary>
    public void MarkerMoved(string fileName, string latitude, string longitude)
    {
        _mainWindow.Dispatcher.Invoke(() =>
        {
            _mainWindow.HandleMarkerMoved(fileName, latitude, longitude);
        });
    }

    /// <summary>
    /// マーカーから詳細情報パネルを表示
    /// </summary>
    public void ShowFileDetailsFromMarker(string fileName)
    {
        _mainWindow.ShowFileDetailsFromMarker(fileName);
    }

    /// <summary>
    /// マーカーからファイルを開く
    /// </summary>
    public void OpenFileFromMarker(string fileName)
    {
        _mainWindow.OpenFileFromMarker(fileName);
    }
    
    public void UpdateLocationCache(string apiType, string locationKey, string location)
    {
        _mainWindow.Dispatcher.Invoke(() =>
        {
            try
            {
                // For example, apiType "A" and locationKey "35.6_139.7" give "A_35.6_139.7". A
                // failure text is stored under that key plus "_temp", so a later success can find
                // it and drop it.
                var cacheKey = $"{apiType}_{locationKey}";
                if (location.Contains("取得できませんでした") || location.Contains("エラー"))
                {
                    // エラーメッセージは一時キャッシュに
                    var tempCacheKey = $"{cacheKey}_temp";
                    _mainWindow._locationCache[tempCacheKey] = location;
                    _mainWindow.RefreshDetailsPanelForSelectedFile();
                }
                else
                {
                    // 成功時は正式キャッシュに保存
                    var tempCacheKey = $"{cacheKey}_temp";
                    // A success first removes any earlier temporary failure for the key, so a
                    // stale failure does not remain beside the stored location.
                    _mainWindow._locationCache.TryRemove(tempCacheKey, out _);
                    _mainWindow._locationCache[cacheKey] = location;
                    _mainWindow.RefreshDetailsPanelForSelectedFile();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error updating location cache: {ex.Message}", ex);
            }
        });
    }
}
