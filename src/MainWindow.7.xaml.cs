using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using WpfMessageBox = System.Windows.MessageBox;
using WpfApplication = System.Windows.Application;
using WpfPoint = System.Windows.Point;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingPoint = System.Drawing.Point;
using DrawingSize = System.Drawing.Size;
using DrawingRectangle = System.Drawing.Rectangle;
using DrawingGraphics = System.Drawing.Graphics;
using DrawingImage = System.Drawing.Image;
using DrawingColor = System.Drawing.Color;
using DrawingBrush = System.Drawing.Brush;
using DrawingBrushes = System.Drawing.Brushes;
using DrawingPen = System.Drawing.Pen;
using System.Drawing.Imaging;

namespace MapPhotoExplorer;

public class ClipboardData
{
    private List<FileItem>? _items;
    private bool _isCut;
    private DateTime _lastSetTime;

    public bool IsCut => _isCut;

    public void StartMonitoring()
    {
        // 監視機能は現在無効化されている
    }

    public void StopMonitoring()
    {
        // 監視機能は現在無効化されている
    }

    public void SetData(List<FileItem>? items, bool isCut)
    {
        // Copying the list means later changes to the caller's list do not alter what will be
        // pasted.
        _items = items?.ToList(); // コピーを作成
        _isCut = isCut;
        _lastSetTime = DateTime.Now;

        if (_items != null)
        {
            foreach (var item in _items)
            {
                    _ = item.IsDirectory;
            }
        }

        // Windowsシステムクリップボードにも設定（Explorer連携）
        SetSystemClipboard(items, isCut);
    }

    public List<FileItem> GetData()
    {
        // 内部データを優先して返す
        return _items ?? new List<FileItem>();
    }

    public bool HasData()
    {
        return _items != null && _items.Any();
    }

    /// <summary>
    /// Checks existence on disk on every call, so its result can change between calls even with no
    /// new SetData.
    /// </summary>
    public bool HasValidData()
    {
        if (!HasData() || _items == null)
        {
            return false;
        }

        try
        {
            var validItems = new List<FileItem>();
            foreach (var item in _items)
            {
                if (!string.IsNullOrEmpty(item.FullPath))
                {
                    bool exists = false;
                    if (item.IsDirectory)
                    {
                        exists = Directory.Exists(item.FullPath);
                    }
                    else
                    {
                        exists = File.Exists(item.FullPath);
                    }
                    
                    if (exists)
                    {
                        validItems.Add(item);
                    }
                    else
                    {
                            _ = item.IsDirectory;
                    }
                }
            }
            
            // Drops entries whose file or folder no longer exists, so a later GetPasteData never
            // hands back deleted paths. The cut flag is kept as is.
            if (validItems.Count != _items.Count)
            {
                // 無効なファイルがあった場合は、有効なファイルのみにクリップボードを更新
                _items = validItems;
            }
            
            // Returns false when every item has vanished, which lets callers fall back to the
            // system clipboard.
            return validItems.Any();
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"HasValidData: Exception - {ex.Message}", ex);
            return false;
        }
    }

    /// <summary>
    /// MinValue marks that no data has been set since the clear.
    /// </summary>
    public void Clear()
    {
        _items = null;
        _isCut = false;
        _lastSetTime = DateTime.MinValue;
    }

    private void SetSystemClipboard(List<FileItem>? items, bool isCut)
    {
        try
        {
            // An empty or null list leaves the system clipboard untouched, so files copied earlier
            // in Explorer stay available as the paste fallback.
            if (items == null || !items.Any())
            {
                // クリップボードをクリアしない（フォールバックデータを維持）
                return;
            }
            
            // ファイルのフルパスリストを作成
            var fileList = new System.Collections.Specialized.StringCollection();
            foreach (var item in items)
            {
                if (!string.IsNullOrEmpty(item.FullPath))
                {
                    fileList.Add(item.FullPath);
                }
            }
            
            // Only set the clipboard when at least one path survived; an all-empty-path list would
            // otherwise replace Explorer's data with nothing.
            if (fileList.Count > 0)
            {
                var dataObj = new DataObject();
                dataObj.SetFileDropList(fileList);
                
                // 切り取りの場合はDropEffectを設定
                if (isCut)
                {
                    // Explorer reads this 4-byte little-endian DWORD to decide whether a paste
                    // moves or copies; without it a cut pastes as a copy in Explorer.
                    var dropEffect = new byte[] { 0x02, 0x00, 0x00, 0x00 }; // DROPEFFECT_MOVE
                    dataObj.SetData("Preferred DropEffect", dropEffect);
                }
                
                // Passing true keeps the data on the clipboard after this process exits, so
                // Explorer can still paste it.
                Clipboard.SetDataObject(dataObj, true);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"SetSystemClipboard: Error - {ex.Message}", ex);
            // システムクリップボードへの設定に失敗しても内部データは保持
        }
    }

    public bool HasSystemClipboardData()
    {
        try
        {
            return Clipboard.ContainsFileDropList();
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"HasSystemClipboardData: Error - {ex.Message}", ex);
            return false;
        }
    }
    
    public bool IsSystemClipboardCut()
    {
        try
        {
            var dataObj = Clipboard.GetDataObject();
            if (dataObj == null) return false;
            
            if (dataObj.GetDataPresent("Preferred DropEffect"))
            {
                var dropEffectData = dataObj.GetData("Preferred DropEffect");
                
                // MemoryStreamの場合
                if (dropEffectData is System.IO.MemoryStream memStream)
                {
                    var bytes = memStream.ToArray();
                    if (bytes.Length >= 4)
                    {
                        var dropEffect = BitConverter.ToInt32(bytes, 0);
                        // Any other effect value, including copy or link, counts as not cut.
                        return dropEffect == 2; // DROPEFFECT_MOVE
                    }
                }
                // byte[]の場合（従来の方法も対応）
                else if (dropEffectData is byte[] dropEffectBytes && dropEffectBytes.Length >= 4)
                {
                    var dropEffect = BitConverter.ToInt32(dropEffectBytes, 0);
                    return dropEffect == 2; // DROPEFFECT_MOVE
                }
            }
            return false;
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"IsSystemClipboardCut: Error - {ex.Message}", ex);
            return false;
        }
    }
    
    public System.Collections.Generic.List<string> GetSystemClipboardFilePaths()
    {
        var filePaths = new System.Collections.Generic.List<string>();
        try
        {
            if (Clipboard.ContainsFileDropList())
            {
                var fileList = Clipboard.GetFileDropList();
                if (fileList != null)
                {
                    foreach (string filePath in fileList)
                    {
                        if (!string.IsNullOrEmpty(filePath))
                        {
                            // Paths that no longer exist are skipped, so the returned list may be
                            // shorter than the clipboard list or empty.
                            if (File.Exists(filePath) || Directory.Exists(filePath))
                            {
                                filePaths.Add(filePath);
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"GetSystemClipboardFilePaths: Error - {ex.Message}", ex);
        }
        return filePaths;
    }
    
    /// <summary>
    /// 貼り付け可能なデータがあるかチェック（内部データとシステムクリップボードの両方を確認）
    /// </summary>
    public bool HasValidDataOrSystemClipboard()
    {
        if (HasValidData())
            return true;
        
        var systemFiles = GetSystemClipboardFilePaths();
        return systemFiles.Any();
    }
    
    /// <summary>
    /// 貼り付けに必要なデータを取得（内部データ優先、システムクリップボードもフォールバック）
    /// </summary>
    public (List<string> filePaths, bool isCut) GetPasteData()
    {
        // Internal data wins whenever any of its items still exist; the system clipboard is
        // consulted only when none do.
        if (HasValidData() && _items != null)
        {
            return (_items.Select(item => item.FullPath).ToList(), _isCut);
        }
        
        var systemFiles = GetSystemClipboardFilePaths();
        // The cut flag is read in a separate clipboard access from the paths, so it comes from
        // whatever is on the clipboard at that moment.
        var systemCut = IsSystemClipboardCut();
        return (systemFiles, systemCut);
    }
}

public class IndentConverter : System.Windows.Data.IValueConverter
{
    private const double IndentSize = 19.0;

    public static readonly IndentConverter Instance = new IndentConverter();

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is System.Windows.Controls.TreeViewItem item)
        {
            var depth = GetDepth(item);
            // With depth counted in enclosing TreeViewItems, a third-level node (depth 2) gets 2 ×
            // 19 = 38 pixels.
            return depth * IndentSize;
        }
        // Returns a double in every case so the binding target receives one type.
        return 0.0;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Counts only TreeViewItem ancestors; a top-level item has depth 0.
    /// </summary>
    private static int GetDepth(System.Windows.Controls.TreeViewItem item)
    {
        int depth = 0;
        var parent = GetParent(item);
        while (parent != null)
        {
            depth++;
            item = parent;
            parent = GetParent(item);
        }
        return depth;
    }

    /// <summary>
    /// Walks the visual tree past intermediate panels and presenters until the next TreeViewItem,
    /// or null at the root.
    /// </summary>
    private static System.Windows.Controls.TreeViewItem? GetParent(System.Windows.Controls.TreeViewItem item)
    {
        var parent = System.Windows.Media.VisualTreeHelper.GetParent(item);
        while (parent != null && !(parent is System.Windows.Controls.TreeViewItem))
        {
            parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
        }
        return parent as System.Windows.Controls.TreeViewItem;
    }
}

/// <summary>
/// AutoDual with ComVisible lets WebView2 expose this object to the map page's script as a host
/// object.
/// </summary>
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
        // Calls from the page arrive off the UI thread, so window state is changed only through
        // the dispatcher.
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
        // Called directly without the dispatcher, unlike the other callbacks, so the called method
        // runs on the calling thread.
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
                // Example: apiType "a" with locationKey "k" gives the key "a_k", and errors go
                // under "a_k_temp".
                var cacheKey = $"{apiType}_{locationKey}";
                // Error results are detected by these text fragments and stored under a separate
                // "_temp" key, so the real cache entry stays free for a later successful lookup.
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
                    // On success the temporary error entry is removed first, so the details panel
                    // does not show a stale error for this place.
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
