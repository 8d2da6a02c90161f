/*
 * Exports the file list to CSV, and handles dragging and dropping files between the file list, the
 * folder tree and other programs. For CSV, a save dialog picks either the selected items or every
 * item, and the encoding; then one header row and one row per file are written, and each optional
 * column appears only while the view model shows it. A drag from the list starts once the mouse
 * has moved past the system drag distance from the point that RecordDragStartPoint recorded. Drops
 * on the list or on a tree folder pass through RefuseFolderIntoItself before ProcessDroppedFiles
 * runs. Holding Ctrl chooses copy over move in every handler.
 */
using MetadataExtractor.Formats.Exif;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System;
using System.Buffers.Binary;
using System.Runtime.Versioning;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using WpfImage = System.Windows.Controls.Image;

namespace MapPhotoExplorer
{
    public partial class MainWindow : Window
    {
        // Windows の表示設定「ダブルクリックの間隔」を取得
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = false)]
        private static extern uint GetDoubleClickTime();

        #region CSV出力

        /// <summary>
        /// CSV出力メニューのクリックイベント
        /// </summary>
        private void CsvExportMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // A null view model or an empty list stops here with a message, so the save dialog
            // never opens when there is nothing to write.
            if (ViewModel == null || ViewModel.FileItems.Count == 0)
            {
                MessageBox.Show(
                    LocalizationHelper.JpEn("出力するファイルがありません。", "No files to export."),
                    aplTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            ExportToCsvWithDialog();
        }

        /// <summary>
        /// CSV出力ダイアログを表示してファイルに保存
        /// </summary>
        private void ExportToCsvWithDialog()
        {
            if (ViewModel == null) return;

            // 選択中の項目があるかチェック
            var selectedItems = FileListView.SelectedItems.Cast<FileItem>().ToList();
            // hasSelection decides how many filter entries the dialog offers. With a selection,
            // entry 1 is the selected items and entry 2 is all items; without one, only the
            // all-items entry exists. For example, 3 of 40 files selected gives "Selected 3 items"
            // followed by "All 40 items".
            bool hasSelection = selectedItems.Count > 0;

            // FileName starts from the name of the last successful export, and DefaultUseShiftJis
            // carries over the encoding chosen last time.
            var dlg = new CustomSaveFileDialog
            {
                FileName = _lastCsvFileName,
                Filter = LocalizationHelper.JpEn(
                    hasSelection ? $"CSVファイル (選択ファイル {selectedItems.Count}件) (*.csv)|*.csv|CSVファイル (全ファイル {ViewModel.FileItems.Count}件) (*.csv)|*.csv" : $"CSVファイル (全ファイル {ViewModel.FileItems.Count}件) (*.csv)|*.csv",
                    hasSelection ? $"CSV file (Selected {selectedItems.Count} items) (*.csv)|*.csv|CSV file (All {ViewModel.FileItems.Count} items) (*.csv)|*.csv" : $"CSV file (All {ViewModel.FileItems.Count} items) (*.csv)|*.csv"),
                Title = LocalizationHelper.JpEn("CSV出力先を選択", "Select CSV export location"),
                DefaultUseShiftJis = _csvUseShiftJis,
                FilterIndex = 1
            };

            // 現在のフォルダがあればそこを初期ディレクトリにする
            if (!string.IsNullOrEmpty(ViewModel.CurrentPath) && Directory.Exists(ViewModel.CurrentPath))
            {
                dlg.InitialDirectory = ViewModel.CurrentPath;
            }

            // The window handle is passed so the dialog is shown as owned by this window.
            nint hwnd = new WindowInteropHelper(this).Handle;
            if (dlg.ShowDialog(hwnd))
            {
                try
                {
                    // The choice is stored before ExportToCsv runs, because ExportToCsv reads
                    // _csvUseShiftJis instead of taking the encoding as a parameter; the stored
                    // value also becomes the default in the next dialog.
                    _csvUseShiftJis = dlg.UseShiftJis;
                    
                    // 選択ファイルのみを出力
                    List<FileItem>? itemsToExport;
                    // Only the selected items are written when there is a selection and
                    // SelectedFilterIndex is 1. Any other index, or no selection at all, writes
                    // the whole list.
                    if (hasSelection && dlg.SelectedFilterIndex == 1)
                    {
                        itemsToExport = selectedItems;
                    }
                    else
                    {
                        itemsToExport = ViewModel.FileItems.ToList();
                    }
                    ExportToCsv(dlg.FileName, itemsToExport);
                    // Only the file name is remembered, not its folder; the dialog's starting
                    // folder follows the current folder instead.
                    _lastCsvFileName = Path.GetFileName(dlg.FileName);
                    MessageBox.Show(
                        LocalizationHelper.JpEn("CSVファイルを出力しました。\n", "CSV file exported successfully.\n") + dlg.FileName,
                        aplTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    // Any failure while writing ends up here, for example a file locked by another
                    // program. _csvUseShiftJis has already been updated by then, but
                    // _lastCsvFileName keeps its old value.
                    MessageBox.Show(
                        LocalizationHelper.JpEn("CSV出力に失敗しました。\n", "Failed to export CSV.\n") + ex.Message,
                        aplTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// CSVファイルに書き込むためのエスケープ処理
        /// </summary>
        private string EscapeCsvValue(string value, bool useShiftJis = false)
        {
            // Null and empty values both become an empty quoted field, so later columns keep their
            // positions. Every other value is also quoted, with inner quotes doubled, so commas
            // and line breaks stay inside one field; for example a"b is written as "a""b".
            if (string.IsNullOrEmpty(value))
                return "\"\"";

            // The substitutions run only for Shift_JIS output; with UTF-8 the characters are
            // written unchanged.
            if (useShiftJis)
            {
                // Shift_JIS で表現できない特殊記号を、互換のある基本文字（記号・文字）に置換します
                value = value.Replace("−", "-");   // マイナス記号(U+2212) -> 半角ハイフン
                value = value.Replace("～", "~");   // 全角チルダ(U+FF5E) -> 半角チルダ
                value = value.Replace("‖", "||");  // 二重縦線(U+2016) -> 半角パイプ2つ
                value = value.Replace("№", "No.");  // ナンバー記号(U+2116) -> No.
                value = value.Replace("℡", "TEL");  // 電話記号(U+2121) -> TEL
                value = value.Replace("㈱", "(株)");  // 合字(U+3231) -> (株)
                value = value.Replace("㈲", "(有)");  // 合字(U+3232) -> (有)
            }

            // ダブルクォートは2つ重ねてエスケープ
            value = value.Replace("\"", "\"\"");
            
            // 値全体をダブルクォートで囲む
            return $"\"{value}\"";
        }

        // 前回CSV出力先ダイアログで選択したエンコーディング
        private bool _csvUseShiftJis = false;

        /// <summary>
        /// リストをCSVファイルに出力
        /// </summary>
        private void ExportToCsv(string filePath, List<FileItem>? items = null)
        {
            // Without a view model there are no column flags to read, so nothing is written and no
            // file is created.
            if (ViewModel == null) return;

            List<FileItem> itemsToExport;
            // A null list means every item currently in the view model is exported.
            if (items != null)
                itemsToExport = items;
            else
                itemsToExport = ViewModel.FileItems.ToList();

            System.Text.Encoding encoding;
            if (_csvUseShiftJis)
            {
                // On .NET Core and later, code page encodings such as Shift_JIS can be obtained
                // through GetEncoding only after this provider has been registered.
                System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
                encoding = System.Text.Encoding.GetEncoding("Shift_JIS");
            }
            else
            {
                // Passing true makes the writer emit a UTF-8 byte order mark at the start of the
                // file, which lets readers detect the encoding.
                encoding = new System.Text.UTF8Encoding(true);
            }

            // false overwrites an existing file instead of appending. Disposing the writer at the
            // end of the block flushes and closes the file.
            using (var writer = new StreamWriter(filePath, false, encoding))
            {
                // ヘッダー行
                var headerItems = new List<string>
                {
                    LocalizationHelper.JpEn("名前", "Name"), 
                    LocalizationHelper.JpEn("更新日時", "Date Modified"), 
                    LocalizationHelper.JpEn("種類", "Type"), 
                    LocalizationHelper.JpEn("サイズ", "Size")
                };
                // The optional headers here and the optional row values below test the same flags
                // in the same order, which keeps each value under its header. A new column must be
                // added to both lists at the same position.
                if (ViewModel.ShowImageWidth) headerItems.Add(LocalizationHelper.JpEn("画像の幅", "Image Width"));
                if (ViewModel.ShowImageHeight) headerItems.Add(LocalizationHelper.JpEn("画像の高さ", "Image Height"));
                if (ViewModel.ShowHorizontalResolution) headerItems.Add(LocalizationHelper.JpEn("水平解像度(dpi)", "H Resolution(dpi)"));
                if (ViewModel.ShowVerticalResolution) headerItems.Add(LocalizationHelper.JpEn("垂直解像度(dpi)", "V Resolution(dpi)"));
                if (ViewModel.ShowPhotoTakenDate) headerItems.Add(LocalizationHelper.JpEn("撮影日時", "Date Taken"));
                if (ViewModel.ShowLatitude) headerItems.Add(LocalizationHelper.JpEn("緯度", "Latitude"));
                if (ViewModel.ShowLongitude) headerItems.Add(LocalizationHelper.JpEn("経度", "Longitude"));
                if (ViewModel.ShowAddress) headerItems.Add(LocalizationHelper.JpEn("住所", "Address"));
                if (ViewModel.ShowTitle) headerItems.Add(LocalizationHelper.JpEn("タイトル", "Title"));
                if (ViewModel.ShowPhotoDirection) headerItems.Add(LocalizationHelper.JpEn("撮影方向", "Photo Direction"));

                // Header texts are quoted directly, not passed through EscapeCsvValue, so they get
                // neither quote doubling nor the Shift_JIS substitutions.
                writer.WriteLine(string.Join(",", headerItems.Select(h => $"\"{h}\"")));

                // データ行
                foreach (var item in itemsToExport)
                {
                    // Every value is the display string shown in the list, so dates, sizes and
                    // coordinates are exported as text, exactly as displayed.
                    var rowItems = new List<string>
                    {
                        EscapeCsvValue(item.Name, _csvUseShiftJis),
                        EscapeCsvValue(item.LocalizedModifiedString, _csvUseShiftJis),
                        EscapeCsvValue(item.LocalizedType, _csvUseShiftJis),
                        EscapeCsvValue(item.Size, _csvUseShiftJis)
                    };
                    if (ViewModel.ShowImageWidth) rowItems.Add(EscapeCsvValue(item.ImageWidthDisplay, _csvUseShiftJis));
                    if (ViewModel.ShowImageHeight) rowItems.Add(EscapeCsvValue(item.ImageHeightDisplay, _csvUseShiftJis));
                    if (ViewModel.ShowHorizontalResolution) rowItems.Add(EscapeCsvValue(item.ImageHResolutionDisplay, _csvUseShiftJis));
                    if (ViewModel.ShowVerticalResolution) rowItems.Add(EscapeCsvValue(item.ImageVResolutionDisplay, _csvUseShiftJis));
                    if (ViewModel.ShowPhotoTakenDate) rowItems.Add(EscapeCsvValue(item.PhotoTakenDateDisplay, _csvUseShiftJis));
                    if (ViewModel.ShowLatitude) rowItems.Add(EscapeCsvValue(item.LatitudeDisplay, _csvUseShiftJis));
                    if (ViewModel.ShowLongitude) rowItems.Add(EscapeCsvValue(item.LongitudeDisplay, _csvUseShiftJis));
                    if (ViewModel.ShowAddress) rowItems.Add(EscapeCsvValue(item.AddressDisplay, _csvUseShiftJis));
                    if (ViewModel.ShowTitle) rowItems.Add(EscapeCsvValue(item.TitleDisplay, _csvUseShiftJis));
                    if (ViewModel.ShowPhotoDirection) rowItems.Add(EscapeCsvValue(item.PhotoDirectionDisplay, _csvUseShiftJis));
                    writer.WriteLine(string.Join(",", rowItems));
                }
            }
        }
        #endregion

        #region ドラッグ＆ドロップ

        // ドラッグ開始位置
        private Point _dragStartPoint;
        // ドラッグ中フラグ
        private bool _isDragging;
        // ツリービューのドロップ先ハイライト対象
        private TreeViewItem? _dropTargetTreeViewItem;
        /// <summary>
        /// Holds the border whose colours were changed, so that ClearTreeViewDropHighlight can
        /// reset exactly that element later.
        /// </summary>
        private Border? _dropTargetBorder;

        /// <summary>
        /// ファイルリスト上でのマウス移動（ドラッグ開始判定）
        /// </summary>
        private void FileListView_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // リネーム中はドラッグしない
            if (_currentEditingItem != null && _currentEditingItem.IsInEditMode)
            {
                return;
            }

            // _isDragging keeps a second drag from starting while DoDragDrop is still running
            // inside StartDrag.
            if (e.LeftButton == MouseButtonState.Pressed && !_isDragging)
            {
                Point currentPosition = e.GetPosition(FileListView);
                // Movement is measured from the point recorded on mouse down, and either axis is
                // enough to start a drag. For example, with a minimum distance of 4 pixels, a
                // horizontal move of 5 pixels starts a drag and a move of 3 does not.
                if (Math.Abs(currentPosition.X - _dragStartPoint.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(currentPosition.Y - _dragStartPoint.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    var selectedItems = FileListView.SelectedItems.Cast<FileItem>().ToList();
                    if (selectedItems.Count > 0)
                    {
                        var source = e.OriginalSource as DependencyObject;
                        // A drag starts only when the element under the mouse lies inside a
                        // ListViewItem, so pressing on a column header or a scrollbar and then
                        // moving does not drag the selection.
                        if (this.GetParentOfType<ListViewItem>(source) != null)
                        {
                            StartDrag(selectedItems);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 選択ファイルのドラッグを開始
        /// </summary>
        private void StartDrag(List<FileItem> selectedItems)
        {
            try
            {
                // The flag is set before anything else, so mouse moves arriving during the drag
                // are ignored.
                _isDragging = true;
                // ドラッグはクリックではないので、ゆっくりした 2 回目のクリックによる名前の変更を始めない
                _renameDelayTimer?.Stop();

                // Items with no path, or whose file or folder no longer exists on disk, are left
                // out. If none remain, no drag starts.
                string[] paths = selectedItems
                    .Where(item => !string.IsNullOrEmpty(item.FullPath) && (File.Exists(item.FullPath) || Directory.Exists(item.FullPath)))
                    .Select(item => item.FullPath)
                    .ToArray();

                if (paths.Length == 0)
                {
                    _isDragging = false;
                    return;
                }

                // The paths go out as a standard file drop list, so Explorer and other programs
                // can accept them as well as this window.
                var dataObject = new DataObject();
                var fileList = new StringCollection();
                fileList.AddRange(paths);
                dataObject.SetFileDropList(fileList);

                // 移動された場合は一覧を更新
                if (DragDrop.DoDragDrop(FileListView, dataObject, DragDropEffects.Copy | DragDropEffects.Move) == DragDropEffects.Move)
                {
                    // DoDragDrop returns only after the drop has finished. When the target reports
                    // Move, the files have left the current folder, so the list is reloaded; a
                    // copy leaves it as it is.
                    RefreshCurrentDirectory();
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged here; the user sees no message for a failed drag.
                AppLogger.Warn("StartDrag error: " + ex.Message, ex);
            }
            finally
            {
                // The flag is reset on every path out of the method, including the early return
                // and exceptions.
                _isDragging = false;
            }
        }

        /// <summary>
        /// ドラッグ開始位置を記録
        /// </summary>
        private void RecordDragStartPoint(MouseButtonEventArgs e)
        {
            // The point is stored in FileListView coordinates, the same ones
            // FileListView_PreviewMouseMove uses to measure the distance.
            _dragStartPoint = e.GetPosition(FileListView);
        }

        /// <summary>
        /// On entry the effect depends only on Ctrl. DragOver, which keeps firing while the mouse
        /// moves over the list, adds the check that the folder can be written to.
        /// </summary>
        private void FileListView_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Ctrl キーでコピー、それ以外は移動
                if ((e.KeyStates & DragDropKeyStates.ControlKey) == DragDropKeyStates.ControlKey)
                {
                    e.Effects = DragDropEffects.Copy;
                }
                else
                {
                    e.Effects = DragDropEffects.Move;
                }
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            // Marking the event handled stops it from routing further, so the effect chosen here
            // is the one reported to the drag source.
            e.Handled = true;
        }

        private void FileListView_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // When IsCurrentDirectoryWritable says the shown folder cannot be written to, the
                // cursor shows that the drop is not allowed.
                if (!IsCurrentDirectoryWritable())
                {
                    e.Effects = DragDropEffects.None;
                }
                else if ((e.KeyStates & DragDropKeyStates.ControlKey) == DragDropKeyStates.ControlKey)
                {
                    e.Effects = DragDropEffects.Copy;
                }
                else
                {
                    e.Effects = DragDropEffects.Move;
                }
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// This is an async void event handler, so exceptions from ProcessDroppedFiles are caught
        /// here; otherwise they would escape the handler.
        /// </summary>
        private async void FileListView_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;

            // FileDrop data is an array of full paths, one for each dragged file or folder.
            var droppedFiles = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (droppedFiles == null || droppedFiles.Length == 0) return;

            // The drop target is the folder currently shown in the list, not the row under the
            // mouse.
            string? targetPath = ViewModel?.CurrentPath;
            if (string.IsNullOrEmpty(targetPath) || !Directory.Exists(targetPath))
            {
                MessageBox.Show(
                    LocalizationHelper.JpEn("有効なフォルダが選択されていません。", "No valid folder is selected."),
                    LocalizationHelper.JpEn("エラー", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // RefuseFolderIntoItself has already shown its own message, so the handler only needs
            // to return.
            if (RefuseFolderIntoItself(droppedFiles, targetPath)) return;

            // Ctrl is read at the moment of the drop, so releasing it just before dropping turns a
            // copy into a move.
            bool isCopy = (e.KeyStates & DragDropKeyStates.ControlKey) == DragDropKeyStates.ControlKey;
            try
            {
                await ProcessDroppedFiles(droppedFiles, targetPath, isCopy);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    LocalizationHelper.JpEn("操作中にエラーが発生しました: ", "An error occurred during the operation: ") + ex.Message,
                    LocalizationHelper.JpEn("エラー", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExplorerTree_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // UpdateTreeViewDropTarget sets both the highlight and the effect for the node
                // under the mouse.
                UpdateTreeViewDropTarget(e);
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void ExplorerTree_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                UpdateTreeViewDropTarget(e);
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void ExplorerTree_DragLeave(object sender, DragEventArgs e)
        {
            ClearTreeViewDropHighlight();
            e.Handled = true;
        }

        private async void ExplorerTree_Drop(object sender, DragEventArgs e)
        {
            try
            {
                // The highlight is cleared first, so it disappears even when one of the checks
                // below rejects the drop.
                ClearTreeViewDropHighlight();

                if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;

                var droppedFiles = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (droppedFiles == null || droppedFiles.Length == 0) return;

                // The node is found again from the drop position, because the line above has just
                // cleared _dropTargetTreeViewItem.
                var treeViewItem = GetTreeViewItemAtPoint(e.GetPosition(ExplorerTree));
                if (treeViewItem == null) return;

                // A drop on a file node, or on anything that is not a FileSystemItem, is refused
                // with a warning.
                if (treeViewItem.DataContext is not FileSystemItem targetItem || !targetItem.IsDirectory)
                {
                    MessageBox.Show(
                        LocalizationHelper.JpEn("フォルダにのみドロップできます。", "You can only drop onto folders."),
                        LocalizationHelper.JpEn("エラー", "Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                string targetPath = targetItem.FullPath;
                // A folder shown in the tree may have been removed from disk since the tree was
                // built.
                if (string.IsNullOrEmpty(targetPath) || !Directory.Exists(targetPath))
                {
                    MessageBox.Show(
                        LocalizationHelper.JpEn("有効なフォルダが選択されていません。", "No valid folder is selected."),
                        LocalizationHelper.JpEn("エラー", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (RefuseFolderIntoItself(droppedFiles, targetPath)) return;

                bool isCopy = (e.KeyStates & DragDropKeyStates.ControlKey) == DragDropKeyStates.ControlKey;
                await ProcessDroppedFiles(droppedFiles, targetPath, isCopy);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    LocalizationHelper.JpEn("操作中にエラーが発生しました: ", "An error occurred during the operation: ") + ex.Message,
                    LocalizationHelper.JpEn("エラー", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>Tells the user and returns true when a folder would go into itself (drop and paste).</summary>
        private static bool RefuseFolderIntoItself(IEnumerable<string> sourcePaths, string targetPath)
        {
            // フォルダを自分自身またはサブフォルダへ移動・コピーしない
            foreach (var sourcePath in sourcePaths)
            {
                // Adding the separator keeps "C:\A" from matching the sibling "C:\AB" while
                // still catching "C:\A\sub". Comparison ignores case, as Windows paths do. One
                // such folder cancels the whole drop or paste.
                if (Directory.Exists(sourcePath) &&
                    (string.Equals(sourcePath, targetPath, StringComparison.OrdinalIgnoreCase) ||
                     targetPath.StartsWith(sourcePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                {
                    // The message appears once, for the first offending folder, and the checks of
                    // the other paths are skipped.
                    MessageBox.Show(
                        LocalizationHelper.JpEn("フォルダを自分自身またはそのサブフォルダに移動/コピーすることはできません。", "Cannot move/copy a folder into itself or its subfolders."),
                        LocalizationHelper.JpEn("エラー", "Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return true;
                }
            }
            // Paths that are files never trigger the refusal, because only a folder can contain
            // the target.
            return false;
        }

        /// <summary>
        /// ツリービューのドロップ先をハイライトし、ドロップ効果を設定
        /// </summary>
        private void UpdateTreeViewDropTarget(DragEventArgs e)
        {
            var treeViewItem = GetTreeViewItemAtPoint(e.GetPosition(ExplorerTree));

            // DragOver fires repeatedly, so the highlight is redrawn only when the node under the
            // mouse changes, and the old node is cleared first.
            if (treeViewItem != _dropTargetTreeViewItem)
            {
                ClearTreeViewDropHighlight();
                _dropTargetTreeViewItem = treeViewItem;

                if (_dropTargetTreeViewItem != null &&
                    _dropTargetTreeViewItem.DataContext is FileSystemItem item && item.IsDirectory)
                {
                    // "Bd" is the name of the border looked up in the item's template. If the
                    // template has no such element, nothing is highlighted, but the drop effect
                    // below is still set.
                    _dropTargetBorder = _dropTargetTreeViewItem.Template.FindName("Bd", _dropTargetTreeViewItem) as Border;
                    if (_dropTargetBorder != null)
                    {
                        _dropTargetBorder.Background = new SolidColorBrush(Color.FromRgb(204, 232, 255));
                        _dropTargetBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(153, 209, 255));
                    }
                }
            }

            if (_dropTargetTreeViewItem != null)
            {
                // The effect is worked out again on every call, so pressing or releasing Ctrl
                // during the drag switches between copy and move at once.
                if (_dropTargetTreeViewItem.DataContext is FileSystemItem targetItem && targetItem.IsDirectory)
                {
                    if ((e.KeyStates & DragDropKeyStates.ControlKey) == DragDropKeyStates.ControlKey)
                    {
                        e.Effects = DragDropEffects.Copy;
                        return;
                    }
                    e.Effects = DragDropEffects.Move;
                    return;
                }
                // A node that is not a folder accepts no drop, even though it is remembered as the
                // current target.
                e.Effects = DragDropEffects.None;
                return;
            }

            // No node under the mouse, for example over empty space in the tree.
            e.Effects = DragDropEffects.None;
        }

        /// <summary>
        /// ツリービューのドロップ先ハイライトを解除
        /// </summary>
        private void ClearTreeViewDropHighlight()
        {
            if (_dropTargetBorder != null)
            {
                _dropTargetBorder.Background = Brushes.Transparent;
                _dropTargetBorder.BorderBrush = Brushes.Transparent;
                _dropTargetBorder = null;
            }
            // The remembered node is cleared even when no border was found, so the next
            // UpdateTreeViewDropTarget call treats any node as new.
            _dropTargetTreeViewItem = null;
        }

        /// <summary>
        /// 指定座標にあるツリービュー項目を取得
        /// </summary>
        private TreeViewItem? GetTreeViewItemAtPoint(Point point)
        {
            // The point must be in ExplorerTree coordinates, as both callers pass it.
            var hitTestResult = VisualTreeHelper.HitTest(ExplorerTree, point);
            if (hitTestResult?.VisualHit == null) return null;

            DependencyObject? current = hitTestResult.VisualHit;
            // Walks up the visual tree from the hit element to the nearest TreeViewItem. With
            // nested nodes this is the innermost one, which is the node actually under the mouse;
            // the result is null when there is none.
            while (current != null && current is not TreeViewItem)
            {
                current = VisualTreeHelper.GetParent(current);
            }
            return current as TreeViewItem;
        }

        #endregion

        private bool _mapThumbsCleaned;

        /// <summary>
        /// The settings file path is fixed at the application's base directory and is internal
        /// static, so it is available without a window instance.
        /// </summary>
        internal static string settingFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setting.ini");

        #region 新規フォルダ・ファイル作成・編集

        // ファイルのダブルクリック（タイマー保留用）
        private FileItem? _lastClickedItem = null;
        private DispatcherTimer? _renameDelayTimer;

        // Guard to prevent text updates from selection changes during rename operations
        private bool _isUpdatingFromCode = false;
        /// <summary>
        /// While this item's IsInEditMode is true, FileListView_PreviewMouseMove starts no drag.
        /// </summary>
        private FileItem? _currentEditingItem = null;
        private string? _originalEditingName = null;
        private FileSystemItem? _currentEditingTreeItem = null;

        #endregion

        #region フォルダーナビゲーション

        private bool _isNavigatingFromHistory;

        #endregion

        #region マップ表示機能

        // マップ関連のフィールド
        private Microsoft.Web.WebView2.Wpf.WebView2? _mapWebView;
        internal string? _mapLatitude;
        internal string? _mapLongitude;
        private MapHostObject? _mapHostObject;
        private CancellationTokenSource? _selectionChangedCts;

        // 現在選択されているファイル名
        internal string? _currentSelectedFileName;

        private const int NominatimMinIntervalMs = 1100;
        private const int TypeAheadTimeoutMs = 1000;
        private bool _addressTextBoxSelectOnMouseUp;

        // 現在画像プレビュー中のファイルパス
        private string? _currentPreviewFilePath;

        #endregion
    }
}
