/*
 * Keeps the application's own cut/copy list of files and mirrors it to the Windows clipboard as a
 * file-drop list so Explorer can paste it. It also reads file lists that other programs put on the
 * clipboard. SetData stores the items and writes the system clipboard, adding a move drop effect
 * for cuts. GetPasteData prefers the internal list once HasValidData has pruned it to paths that
 * still exist. Otherwise it falls back to the system clipboard's existing paths and drop effect.
 * Clipboard and file-system errors are logged and answered with false or an empty list.
 */
using System.IO;
using System.Windows;

namespace MapPhotoExplorer;

public class ClipboardData
{
    /// <summary>
    /// Null until SetData is called and again after Clear; GetData turns null into an empty list.
    /// </summary>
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
        // ToList gives a new list, so later adds or removes on the caller's list don't change what
        // gets pasted; the FileItem objects themselves are shared.
        _items = items?.ToList(); // コピーを作成
        _isCut = isCut;
        _lastSetTime = DateTime.Now;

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
                // Items with an empty path never survive this filter.
                if (!string.IsNullOrEmpty(item.FullPath))
                {
                    bool exists = false;
                    // Folders and files are checked separately, so a folder path that now names a
                    // file (or the reverse) counts as missing.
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
                }
            }
            
            // The stored list is pruned as a side effect. Example: three copied files, one deleted
            // since, leaves _items with two and returns true. If all three are gone, _items
            // becomes empty and HasData is false from then on.
            if (validItems.Count != _items.Count)
            {
                // 無効なファイルがあった場合は、有効なファイルのみにクリップボードを更新
                _items = validItems;
            }
            
            return validItems.Any();
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"HasValidData: Exception - {ex.Message}", ex);
            // An exception makes the data count as invalid and leaves _items unchanged.
            return false;
        }
    }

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
            
            // The system clipboard is written only when at least one usable path remains;
            // otherwise it keeps its previous contents.
            if (fileList.Count > 0)
            {
                var dataObj = new DataObject();
                dataObj.SetFileDropList(fileList);
                
                // 切り取りの場合はDropEffectを設定
                if (isCut)
                {
                    // Four bytes, because IsSystemClipboardCut reads this format back as a 32-bit
                    // integer and compares it with 2.
                    var dropEffect = new byte[] { 0x02, 0x00, 0x00, 0x00 }; // DROPEFFECT_MOVE
                    dataObj.SetData("Preferred DropEffect", dropEffect);
                }
                
                // Passing true asks Windows to keep the data after this application exits.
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
            
            // Without the drop-effect format, the data is treated as a copy.
            if (dataObj.GetDataPresent("Preferred DropEffect"))
            {
                // The format can come back as a MemoryStream or a byte array. Any other type, or
                // fewer than four bytes, falls through to false.
                var dropEffectData = dataObj.GetData("Preferred DropEffect");
                
                // MemoryStreamの場合
                if (dropEffectData is System.IO.MemoryStream memStream)
                {
                    var bytes = memStream.ToArray();
                    if (bytes.Length >= 4)
                    {
                        var dropEffect = BitConverter.ToInt32(bytes, 0);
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
                            // Paths that no longer exist are skipped. If an exception occurs
                            // partway through, the paths collected so far are still returned.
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
        // HasValidData may shrink the internal list before the system clipboard is consulted.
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
        // Internal data wins whenever any stored item still exists. By then _items holds only
        // existing, non-empty paths, paired with the internal cut flag.
        if (HasValidData() && _items != null)
        {
            return (_items.Select(item => item.FullPath).ToList(), _isCut);
        }
        
        // Fallback for files copied in other programs: the existing paths on the system clipboard,
        // with the cut flag taken from their drop effect.
        var systemFiles = GetSystemClipboardFilePaths();
        var systemCut = IsSystemClipboardCut();
        return (systemFiles, systemCut);
    }
}
