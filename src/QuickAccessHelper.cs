/*
 * Builds the list of folders shown as quick-access shortcuts: GetQuickAccessItems first asks the
 * Windows shell for its pinned folders through COM late binding, and only if that yields nothing
 * reads recent shortcuts from the user's Recent folder instead. Both paths produce QuickAccessItem
 * records typed PinnedFolder, with an icon from SystemIconHelper. Shell-supplied names are
 * replaced by localized names when the path matches a known special folder.
 * GetDefaultQuickAccessItems is a separate entry point that builds a fixed set from standard
 * folders without touching the shell. Failures are logged through AppLogger or swallowed, so
 * callers get a possibly empty list rather than an exception.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace MapPhotoExplorer;

public static class QuickAccessHelper
{
    // Windows Quick Access項目を取得
    public static List<QuickAccessItem> GetQuickAccessItems()
    {
        // Stays the result even if a later step throws, so a failure during filtering returns
        // whatever was gathered before it.
        var items = new List<QuickAccessItem>();

        try
        {
            // Windows Shell COM オブジェクトを使用してQuick Access項目を取得
            items.AddRange(GetPinnedItemsFromShell());

            // もし何も取得できない場合は、代替手段として既知のレイアウトから推測
            if (!items.Any())
            {
                // The Recent-folder path is consulted only when the shell returned zero items,
                // never merged with shell results.
                items.AddRange(GetPinnedItemsFromKnownLocations());
            }

            // 重複を除去
            items = items
                .Where(x => !string.IsNullOrEmpty(x.Path) && Directory.Exists(x.Path))
                .GroupBy(x => x.Path.ToLower())
                .Select(g => g.First())
                .ToList();
        }
        catch (Exception ex)
        {
            // Only logged; the method still returns the list in whatever state it reached.
            AppLogger.Warn($"Error getting quick access items: {ex.Message}", ex);
        }

        return items;
    }

    // Windows Shell COMオブジェクトを使用してピン留め項目を取得
    private static List<QuickAccessItem> GetPinnedItemsFromShell()
    {
        // Each COM object obtained below is passed to Marshal.ReleaseComObject once its data has
        // been read.
        var items = new List<QuickAccessItem>();

        try
        {
            // Shell COMオブジェクトを作成
            var shellType = Type.GetTypeFromProgID("Shell.Application");
            // A missing ProgID or failed activation yields an empty list, which sends the caller
            // to the Recent-folder path.
            if (shellType == null) return items;

            dynamic? shellApp = Activator.CreateInstance(shellType);
            if (shellApp == null) return items;

            try
            {
                // Quick Accessフォルダを取得
                dynamic? quickAccessFolder = null;
                try
                {
                    // Each NameSpace attempt sits in its own empty catch so that a throwing call
                    // just leaves the folder null and lets the numeric lookup below run.
                    quickAccessFolder = shellApp.NameSpace("shell:::{679F85CB-0220-4080-B29B-5540CC05AAB6}"); // Quick Access
                }
                catch { }

                if (quickAccessFolder == null)
                {
                    try
                    {
                        quickAccessFolder = shellApp.NameSpace(58); // 代替: シェル特殊フォルダ番号で取得
                    }
                    catch { }
                }

                if (quickAccessFolder != null)
                {
                    var folderItems = quickAccessFolder.Items();
                    if (folderItems != null)
                    {
                        // Count is read once and items are fetched by zero-based index, from 0 to
                        // Count minus one.
                        int count = folderItems.Count;
                        for (int i = 0; i < count; i++)
                        {
                            var item = folderItems.Item(i);
                            if (item != null)
                            {
                                try
                                {
                                    // Path and Name come back as dynamic values, so ToString turns
                                    // them into strings, and the null-conditional keeps a missing
                                    // value null.
                                    string? itemPath = item.Path?.ToString();
                                    string? itemName = item.Name?.ToString();
                                    bool isFolder = item.IsFolder;

                                    // Only entries with a path and name that report IsFolder and
                                    // exist on disk are kept; files and vanished targets are
                                    // dropped.
                                    if (!string.IsNullOrEmpty(itemPath) && !string.IsNullOrEmpty(itemName) && 
                                        isFolder && Directory.Exists(itemPath))
                                    {
                                        // シェルから返される名前の代わりに
                                        // まず既知の特別フォルダ名と一致するか検査して日本語/英語の表示名を使用します
                                        string displayName = GetLocalizedNameForPath(itemPath, itemName);

                                        items.Add(new QuickAccessItem
                                        {
                                            Name = displayName,
                                            Path = itemPath,
                                            Type = QuickAccessItemType.PinnedFolder,
                                            Icon = SystemIconHelper.GetDirectoryIcon(itemPath)
                                        });
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failure on one entry is logged with its index and the loop
                                    // moves on to the next entry.
                                    AppLogger.Warn($"Error processing item {i}: {ex.Message}", ex);
                                }
                                finally
                                {
                                    if (item != null)
                                    {
                                        // Released in finally so each item's reference is dropped
                                        // whether or not it was accepted.
                                        Marshal.ReleaseComObject(item);
                                    }
                                }
                            }
                        }
                        Marshal.ReleaseComObject(folderItems);
                    }
                    Marshal.ReleaseComObject(quickAccessFolder);
                }
            }
            finally
            {
                if (shellApp != null)
                {
                    // The shell application object is released last, after the folder objects
                    // derived from it.
                    Marshal.ReleaseComObject(shellApp);
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"Error in GetPinnedItemsFromShell: {ex.Message}", ex);
        }

        return items;
    }

    // 既知のレイアウトから推測する方法
    private static List<QuickAccessItem> GetPinnedItemsFromKnownLocations()
    {
        // At most 20 entries result, because the cap is applied to shortcuts before their targets
        // are checked.
        var items = new List<QuickAccessItem>();

        try
        {
            // Recent items フォルダから最近アクセスされた項目を取得して
            // Quick Access の項目を推定
            var recentPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                @"Microsoft\Windows\Recent");

            if (Directory.Exists(recentPath))
            {
                // Ordered by the .lnk file's own last-access time, newest first, not by the target
                // folder's time.
                var shortcuts = Directory.GetFiles(recentPath, "*.lnk")
                    .OrderByDescending(f => new FileInfo(f).LastAccessTime)
                    .Take(20); // 最近の20個

                foreach (var shortcutPath in shortcuts)
                {
                    try
                    {
                        // Each call creates and releases its own WScript.Shell instance, so up to
                        // 20 instances are created per run.
                        string? targetPath = GetShortcutTarget(shortcutPath);
                        if (!string.IsNullOrEmpty(targetPath) && Directory.Exists(targetPath))
                        {
                            // 重複チェック
                            if (!items.Any(i => string.Equals(i.Path, targetPath, StringComparison.OrdinalIgnoreCase)))
                            {
                                // The display name is the shortcut's file name minus .lnk, so
                                // Holiday.lnk shows as Holiday.
                                items.Add(new QuickAccessItem
                                {
                                    Name = Path.GetFileNameWithoutExtension(shortcutPath),
                                    Path = targetPath,
                                    Type = QuickAccessItemType.PinnedFolder,
                                    Icon = SystemIconHelper.GetDirectoryIcon(targetPath)
                                });
                            }
                        }
                    }
                    catch { /* Shortcut parse error skipped */ }
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"Error in GetPinnedItemsFromKnownLocations: {ex.Message}", ex);
        }

        return items;
    }

    // ショートカットファイルのターゲットパスを取得
    private static string? GetShortcutTarget(string shortcutPath)
    {
        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return null;

            dynamic? shell = Activator.CreateInstance(shellType);
            if (shell == null) return null;

            try
            {
                var shortcut = shell.CreateShortcut(shortcutPath);
                // Any failure here, including a cast error, falls to the outer catch and yields
                // null, which the caller treats as no target.
                string target = (string)shortcut.TargetPath;
                // Released before returning; the finally below then releases the shell object.
                Marshal.ReleaseComObject(shortcut);
                return target;
            }
            finally
            {
                Marshal.ReleaseComObject(shell);
            }
        }
        catch
        {
            // Shortcut target read failed silently
            return null;
        }
    }

    // Map known special paths to localized display names when available.
    private static string GetLocalizedNameForPath(string path, string fallbackName)
    {
        // Matching is exact ordinal equality ignoring case, so a path differs from a special
        // folder if it differs by anything other than letter case.
        try
        {
            // Check Downloads folder first
            var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            // Downloads has no Environment.SpecialFolder member, so its path is built from the
            // user profile and checked first with its own Japanese/English label.
            if (!string.IsNullOrEmpty(downloads) && string.Equals(path, downloads, StringComparison.OrdinalIgnoreCase))
            {
                return LocalizationHelper.JpEn("ダウンロード", "Downloads");
            }

            // List of special folders to compare against
            var specialFolders = new (Environment.SpecialFolder SpecialFolder, string Path)[]
            {
                (Environment.SpecialFolder.Desktop, Environment.GetFolderPath(Environment.SpecialFolder.Desktop)),
                (Environment.SpecialFolder.MyDocuments, Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
                (Environment.SpecialFolder.MyPictures, Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)),
                (Environment.SpecialFolder.MyMusic, Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)),
                (Environment.SpecialFolder.MyVideos, Environment.GetFolderPath(Environment.SpecialFolder.MyVideos))
            };

            // The first matching entry wins; empty paths from GetFolderPath are skipped so they
            // cannot match.
            foreach (var (specialFolder, folderPath) in specialFolders)
            {
                if (!string.IsNullOrEmpty(folderPath) && string.Equals(path, folderPath, StringComparison.OrdinalIgnoreCase))
                {
                    return LocalizationHelper.GetSpecialFolderDisplayName(specialFolder);
                }
            }

            // Fallback: no special folder matched, return provided fallback.
            return fallbackName;
        }
        catch
        {
            // Any exception from folder lookups or localization falls back to the name the shell
            // supplied.
            return fallbackName;
        }
    }

    // デフォルトの固定済み項目を指定フォルダから取得
    public static List<QuickAccessItem> GetDefaultQuickAccessItems()
    {
        var items = new List<QuickAccessItem>();

        // Keys serve as display names, some localized and some literal, and values are the folder
        // paths to check.
        var defaultFolders = new Dictionary<string, string>
        {
            {LocalizationHelper.GetSpecialFolderDisplayName(Environment.SpecialFolder.Desktop), Environment.GetFolderPath(Environment.SpecialFolder.Desktop)},
            {"Downloads", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")},
            {LocalizationHelper.GetSpecialFolderDisplayName(Environment.SpecialFolder.MyDocuments), Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)},
            {LocalizationHelper.GetSpecialFolderDisplayName(Environment.SpecialFolder.MyPictures), Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)},
            {"temp", @"C:\temp"}
        };

        foreach (var folder in defaultFolders)
        {
            // Only folders that exist on disk become items; nothing here is wrapped in a try, so
            // exceptions reach the caller.
            if (Directory.Exists(folder.Value))
            {
                items.Add(new QuickAccessItem
                {
                    Name = folder.Key,
                    Path = folder.Value,
                    Type = QuickAccessItemType.PinnedFolder,
                    Icon = SystemIconHelper.GetDirectoryIcon(folder.Value)
                });
            }
        }

        return items;
    }
}
