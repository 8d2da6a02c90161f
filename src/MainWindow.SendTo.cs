/*
 * Opens paths given on the command line and loads the XML settings file. OpenStartupPathsAsync
 * keeps only existing paths and loads the folder of the first file, or the first folder. It then
 * expands the tree to that folder and selects the named files in it. LoadSettings parses the file
 * with DTDs prohibited and passes the root element to the section loaders in a fixed order, all
 * inside one try.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Xml;

namespace MapPhotoExplorer
{
    public partial class MainWindow : Window
    {
        // コマンドライン引数で指定されたパス（SendTo メニューから渡されることがある）を開く
        private async Task<bool> OpenStartupPathsAsync()
        {
            try
            {
                MainViewModel vm = ViewModel;
                if (vm == null)
                {
                    return false;
                }

                // Arguments are trimmed of spaces and surrounding double quotes, then kept only if
                // they exist on disk, so stale or unknown paths are dropped without notice.
                List<string> paths = App.StartupPaths
                    .Where(a => !string.IsNullOrWhiteSpace(a))
                    .Select(a => a.Trim().Trim('"'))
                    .Where(a => File.Exists(a) || Directory.Exists(a))
                    .ToList();

                if (paths.Count == 0)
                {
                    return false;
                }

                // ファイルが含まれていればそのフォルダ、フォルダ指定ならそのフォルダを開く
                List<string> files = paths.Where(File.Exists).ToList();
                // Files win over folders: given a folder and a file, the file's folder opens; with
                // only folders, the first one.
                string folder = files.Count > 0 ? Path.GetDirectoryName(files[0]) : paths[0];
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                {
                    return false;
                }

                AppLogger.Info($"Opening startup path: {folder} ({paths.Count} argument(s))");
                // Files are loaded before the tree is expanded, and selection runs last because it
                // searches vm.FileItems.
                await vm.LoadFiles(folder);
                await vm.ExpandTreeToPathAsync(folder);
                if (files.Count > 0)
                {
                    // Only files directly in the opened folder are selected; files from other
                    // folders in the same arguments are ignored.
                    SelectFilesInListView(files.Where(f => string.Equals(Path.GetDirectoryName(f), folder, StringComparison.OrdinalIgnoreCase)));
                }
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Error opening startup paths: " + ex.Message, ex);
                return false;
            }
        }

        // 指定されたファイルを一覧で選択状態にする
        private void SelectFilesInListView(IEnumerable<string> filePaths)
        {
            try
            {
                MainViewModel vm = ViewModel;
                if (vm == null || FileListView == null)
                {
                    return;
                }
                // Case-insensitive, matching Windows path comparison; duplicate paths collapse
                // into one.
                System.Collections.Generic.HashSet<string> targets = new(filePaths, StringComparer.OrdinalIgnoreCase);
                if (targets.Count == 0)
                {
                    return;
                }

                List<FileItem> toSelect = vm.FileItems
                    .Where(f => !f.IsDirectory && targets.Contains(f.FullPath))
                    .ToList();
                if (toSelect.Count == 0)
                {
                    return;
                }

                // The existing selection is replaced, not extended, and the list scrolls to the
                // first match.
                FileListView.SelectedItems.Clear();
                foreach (FileItem item in toSelect)
                {
                    FileListView.SelectedItems.Add(item);
                }
                FileListView.ScrollIntoView(toSelect[0]);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Error selecting files in list view: " + ex.Message, ex);
            }
        }

        // 設定ファイル読み込み
        private void LoadSettings()
        {
            try
            {
                if (!File.Exists(settingFile))
                {
                    return;
                }

                // DTDs are prohibited and no resolver is set, so a file with a DOCTYPE fails to
                // load and ends in the catch below.
                XmlReaderSettings readerSettings = new()
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null
                };
                XmlDocument doc = new();
                using (XmlReader reader = XmlReader.Create(settingFile, readerSettings))
                {
                    doc.Load(reader);
                }

                XmlElement root = doc.DocumentElement;
                if (root == null)
                {
                    return;
                }

                // The machine name is passed only to the Google API section.
                string computerName = Environment.GetEnvironmentVariable("COMPUTERNAME");

                // One try covers every loader, so an exception in one section skips all later
                // ones: a malformed window width leaves the map and all later sections unloaded.
                LoadWindowSettings(root);
                LoadMapSettings(root);
                LoadGoogleApiSettings(root, computerName);
                LoadDetailsPanelSettings(root);
                LoadPathHistorySettings(root);
                LoadHeaderSettings(root);
                LoadCsvSettings(root);
                LoadLastFolderSettings(root);
            }
            catch (Exception ex)
            {
                string settingsError = LocalizationHelper.JpEn("設定の読み込みに失敗しました。", "Failed to load settings.");
                MessageBox.Show(settingsError + "\n\n(" + ex.Message + ")\n\n" + ex.StackTrace,
                    aplTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LoadWindowSettings(XmlElement root)
        {
            XmlNode windowNode = root.SelectSingleNode("window");
            if (windowNode == null)
            {
                return;
            }

            XmlAttribute la = windowNode.Attributes?["left"];
            XmlAttribute ta = windowNode.Attributes?["top"];
            XmlAttribute wa = windowNode.Attributes?["width"];
            XmlAttribute ha = windowNode.Attributes?["height"];
            XmlAttribute ma = windowNode.Attributes?["maximized"];
            XmlAttribute na = windowNode.Attributes?["minimized"];

            // double.Parse throws on non-numeric text, which ends LoadSettings through its catch.
            if (la != null) Left = double.Parse(la.Value, CultureInfo.InvariantCulture);
            if (ta != null) Top = double.Parse(ta.Value, CultureInfo.InvariantCulture);
            if (wa != null) Width = double.Parse(wa.Value, CultureInfo.InvariantCulture);
            if (ha != null) Height = double.Parse(ha.Value, CultureInfo.InvariantCulture);

            // モニター数が変わった場合などに画面外へ残っているウィンドウを戻す
            EnsureWindowIsOnScreen();

            // Position and size are set before the state. Minimized is checked last, so it
            // overrides maximized when both are true, and any value but the exact text "true"
            // counts as false.
            if (ma != null && ma.Value == "true")
            {
                WindowState = WindowState.Maximized;
            }
            else
            {
                WindowState = WindowState.Normal;
            }
            if (na != null && na.Value == "true")
            {
                WindowState = WindowState.Minimized;
            }
        }
    }
}
