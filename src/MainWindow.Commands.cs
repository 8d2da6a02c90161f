/*
 * These are the file list and folder tree commands of the main window: context menus, copy, cut,
 * paste, delete to the recycle bin, the shell properties dialog, GPS edits through ExifTool,
 * inline rename and keyboard shortcuts. Tree menu clicks act on _contextMenuTreeItem, which
 * ExplorerTree_ContextMenuOpening stores, so that handler must run before them. Rename state lives
 * in _currentEditingItem and _originalEditingName: StartRename sets both, and CommitRename clears
 * them through CancelRename before it touches the disk, so later focus events find nothing left to
 * commit. Paste reads _clipboardData and hands the work to ProcessDroppedFiles. The GPS commands
 * run their edits on worker threads and then refresh the list, the map and the details panel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.VisualBasic.FileIO;

namespace MapPhotoExplorer
{
    /// <summary>
    /// ファイル一覧・ツリーのコマンド（コンテキストメニュー・キー操作・名前の変更・GPS 編集）
    /// </summary>
    public partial class MainWindow : Window
    {
        // ツリーで右クリックされたフォルダ
        private FileSystemItem? _contextMenuTreeItem;

        /// <summary>
        /// Sequential Unicode layout mirrors the shell's SHELLEXECUTEINFO, so it can be passed by
        /// reference to ShellExecuteEx. The field order and types must stay as they are.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHELLEXECUTEINFO
        {
            public int cbSize;
            public uint fMask;
            public IntPtr hwnd;
            public string? lpVerb;
            public string? lpFile;
            public string? lpParameters;
            public string? lpDirectory;
            public int nShow;
            public IntPtr hInstApp;
            public IntPtr lpIDList;
            public string? lpClass;
            public IntPtr hkeyClass;
            public uint dwHotKey;
            public IntPtr hIcon;
            public IntPtr hProcess;
        }

        /// <summary>
        /// Returns false on failure. SetLastError lets the error code be read afterwards through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ShellExecuteEx(ref SHELLEXECUTEINFO lpExecInfo);

        /// <summary>
        /// Each read casts the current selection into a new list, so handlers that need it more
        /// than once store it in a local first.
        /// </summary>
        private List<FileItem> SelectedFileItems => FileListView.SelectedItems.Cast<FileItem>().ToList();

        #region コンテキストメニュー

        /// <summary>選択に応じて使えるコマンドだけを有効にする</summary>
        private void FileListView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            var selected = SelectedFileItems;
            bool any = selected.Count > 0;
            // True when at least one selected item is a file with a supported media extension.
            // Folders alone leave both GPS commands disabled.
            bool photos = selected.Any(i => !i.IsDirectory && ExifGpsChecker.IsSupportedMediaExtension(i.FullPath));
            OpenMenuItem.IsEnabled = selected.Count == 1;
            CopyMenuItem.IsEnabled = any;
            CutMenuItem.IsEnabled = any;
            // Paste needs something to paste, either this app's data or the system clipboard, and
            // a current folder that accepts a probe file.
            PasteMenuItem.IsEnabled = _clipboardData.HasValidDataOrSystemClipboard() && IsCurrentDirectoryWritable();
            DeleteMenuItem.IsEnabled = any;
            // Rename is offered only in Details view, because the edit box exists only in that
            // view's Name column.
            RenameMenuItem.IsEnabled = selected.Count == 1 && ViewModel?.CurrentViewMode == ViewMode.Details;
            EditGpsInfoMenuItem.IsEnabled = photos;
            RemoveGpsInfoMenuItem.IsEnabled = photos;
            // The cached HasGpsInfo flag only decides whether the command is enabled. The position
            // itself is read again when the command is clicked.
            OpenInGoogleMapsMenuItem.IsEnabled = selected.Count == 1 && selected[0].HasGpsInfo;
            PropertiesMenuItem.IsEnabled = selected.Count == 1;
            UpdateHeaderDisplayMenuState();
        }

        /// <summary>
        /// The tree's menu acts on the right-clicked folder; the PC and Quick access roots, the
        /// separator and disconnected drives get none.
        /// </summary>
        private void ExplorerTree_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // The right click may land on any inner visual of an item, so the source is walked up
            // to its TreeViewItem container, whose DataContext is the node.
            var container = this.GetParentOfType<TreeViewItem>(e.OriginalSource as DependencyObject);
            _contextMenuTreeItem = container?.DataContext as FileSystemItem;
            if (_contextMenuTreeItem == null || !_contextMenuTreeItem.IsDirectory || !Directory.Exists(_contextMenuTreeItem.FullPath))
            {
                // Marking the event handled keeps the menu from opening at all for these nodes.
                e.Handled = true;
                return;
            }
            // Only the clipboard is checked here, because the paste target is the right-clicked
            // folder, not the current folder.
            TreePasteMenuItem.IsEnabled = _clipboardData.HasValidDataOrSystemClipboard();
        }

        private void OpenMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (FileListView.SelectedItem is FileItem item)
            {
                OpenItem(item);
            }
        }

        private void CopyMenuItem_Click(object sender, RoutedEventArgs e) => CopySelection(isCut: false);

        private void CutMenuItem_Click(object sender, RoutedEventArgs e) => CopySelection(isCut: true);

        private async void PasteMenuItem_Click(object sender, RoutedEventArgs e)
        {
            await PasteInto(ViewModel?.CurrentPath);
        }

        private void DeleteMenuItem_Click(object sender, RoutedEventArgs e)
        {
            DeletePaths(SelectedFileItems.Select(i => i.FullPath).ToList());
        }

        private void RenameMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (FileListView.SelectedItem is FileItem item)
            {
                StartRename(item);
            }
        }

        private void PropertiesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (FileListView.SelectedItem is FileItem item)
            {
                ShowProperties(item.FullPath);
            }
        }

        /// <summary>写真の位置をブラウザの Google マップで開く</summary>
        private void OpenInGoogleMapsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Nothing opens if the file's position cannot be parsed.
            if (FileListView.SelectedItem is FileItem item && item.HasGpsInfo)
            {
                var exif = new ExifClass(item.FullPath);
                if (ExifGpsChecker.TryGetPosition(exif, out double lat, out double lng))
                {
                    // The invariant culture keeps '.' as the decimal point, so in cultures that
                    // write 35,5 the query stays one comma between the two values, e.g.
                    // query=35.5,139.7.
                    OpenPathInDefaultApp($"https://www.google.com/maps/search/?api=1&query={lat.ToString(CultureInfo.InvariantCulture)},{lng.ToString(CultureInfo.InvariantCulture)}");
                }
            }
        }

        private void TreeOpenMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The tree handlers act on the node stored when the menu opened, not on the tree's
            // current selection.
            if (_contextMenuTreeItem != null)
            {
                ViewModel?.NavigateToPath(_contextMenuTreeItem.FullPath);
            }
        }

        private async void TreePasteMenuItem_Click(object sender, RoutedEventArgs e)
        {
            await PasteInto(_contextMenuTreeItem?.FullPath);
        }

        private void TreeDeleteMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (_contextMenuTreeItem is FileSystemItem node && ViewModel != null)
            {
                // The confirmation may be declined or the shell may cancel, so the node is removed
                // only if the folder is really gone afterwards.
                DeletePaths(new List<string> { node.FullPath });
                // 削除したフォルダのノードを親から取り除く
                if (!Directory.Exists(node.FullPath))
                {
                    RemoveTreeNode(ViewModel.RootItems, node);
                }
            }
        }

        /// <summary>
        /// Tries each parent's own Children first, and descends into that parent's subtree only
        /// when the node was not a direct child there.
        /// </summary>
        private static void RemoveTreeNode(IEnumerable<FileSystemItem> parents, FileSystemItem node)
        {
            foreach (var parent in parents)
            {
                if (!parent.Children.Remove(node))
                {
                    RemoveTreeNode(parent.Children, node);
                }
            }
        }

        private void TreePropertiesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (_contextMenuTreeItem != null)
            {
                ShowProperties(_contextMenuTreeItem.FullPath);
            }
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e) => RefreshCurrentDirectory();

        /// <summary>「送る」メニューにこのプログラムを登録する</summary>
        private void SendToMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The outcome chooses both the message text and the icon.
            bool registered = SendToHelper.Register();
            MessageBox.Show(
                registered
                    ? LocalizationHelper.JpEn("「送る」メニューに登録しました。", "Registered in the Send To menu.")
                    : LocalizationHelper.JpEn("「送る」メニューに登録できませんでした。", "Could not register in the Send To menu."),
                aplTitle, MessageBoxButton.OK, registered ? MessageBoxImage.Information : MessageBoxImage.Error);
        }

        #endregion

        #region 画像の幅・高さ・解像度の列

        private void ImageWidthMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                // Each column toggle flips the view model flag and then refreshes the list for the
                // new set of columns.
                ViewModel.ShowImageWidth = !ViewModel.ShowImageWidth;
                UpdateListViewForHeaderChange();
            }
        }

        private void ImageHeightMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                ViewModel.ShowImageHeight = !ViewModel.ShowImageHeight;
                UpdateListViewForHeaderChange();
            }
        }

        private void HorizontalResolutionMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                ViewModel.ShowHorizontalResolution = !ViewModel.ShowHorizontalResolution;
                UpdateListViewForHeaderChange();
            }
        }

        private void VerticalResolutionMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                ViewModel.ShowVerticalResolution = !ViewModel.ShowVerticalResolution;
                UpdateListViewForHeaderChange();
            }
        }

        #endregion

        #region コピー・貼り付け・削除・プロパティ

        private void CopySelection(bool isCut)
        {
            var selected = SelectedFileItems;
            // An empty selection leaves the clipboard as it is instead of clearing it.
            if (selected.Count > 0)
            {
                _clipboardData.SetData(selected, isCut);
            }
        }

        /// <summary>
        /// Copies, or moves after a cut, what the clipboard holds into the folder, as a drop does.
        /// Moved files leave the clipboard.
        /// </summary>
        private async Task PasteInto(string? folder)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return;
            }

            try
            {
                var (paths, isCut) = _clipboardData.GetPasteData();
                // Stops quietly when nothing is on the clipboard or when RefuseFolderIntoItself
                // returns true for these paths and this target.
                if (paths.Count == 0 || RefuseFolderIntoItself(paths, folder))
                {
                    return;
                }
                // Passes !isCut, so a copy gives true and a cut gives false.
                await ProcessDroppedFiles(paths.ToArray(), folder, !isCut);
                if (isCut)
                {
                    // Reached only when the move did not throw, so a failed cut keeps its data on
                    // the clipboard for another try.
                    _clipboardData.Clear();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Paste error: {ex.Message}", ex);
                MessageBox.Show(LocalizationHelper.ErrorMessages.PasteError(ex.Message), LocalizationHelper.ErrorMessages.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>確認の後、ファイル・フォルダをごみ箱へ移動する</summary>
        private void DeletePaths(List<string> paths)
        {
            // Short-circuit evaluation: an empty list returns before any dialog is shown, and any
            // answer other than Yes returns too.
            if (paths.Count == 0 || MessageBox.Show(
                    LocalizationHelper.ErrorMessages.DeleteConfirmation(paths.Count),
                    LocalizationHelper.ErrorMessages.DeleteConfirmationTitle,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            // Collects only the paths the shell really removed, so only those items leave the
            // list.
            var deleted = new List<string>();
            foreach (string path in paths)
            {
                try
                {
                    // シェルのごみ箱操作はダイアログを出すことがあるので UI スレッドで行う
                    if (Directory.Exists(path))
                    {
                        FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                    }
                    else
                    {
                        FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                    }
                    deleted.Add(path);
                }
                catch (OperationCanceledException)
                {
                    // ユーザーがシェルのダイアログで取り消した
                }
                catch (Exception ex)
                {
                    AppLogger.Warn($"Delete error: {path}: {ex.Message}", ex);
                    // One failed path shows its own message, and the remaining paths are still
                    // tried.
                    MessageBox.Show(LocalizationHelper.ErrorMessages.DeleteError(ex.Message), LocalizationHelper.ErrorMessages.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            ViewModel?.RemoveFileItemsByPaths(deleted);
            // 表示中のフォルダ（またはその上のフォルダ）を削除した場合は、まだある最も近い親フォルダへ
            string? current = ViewModel?.CurrentPath;
            if (!string.IsNullOrEmpty(current) && !Directory.Exists(current))
            {
                string? parent = Path.GetDirectoryName(current);
                // Example: while C:\A\B is shown, C:\A is deleted. C:\A\B is gone,
                // GetDirectoryName gives C:\A, which is also gone, then C:\, which exists, so the
                // list moves to C:\.
                while (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent))
                {
                    parent = Path.GetDirectoryName(parent);
                }
                // An empty parent means no ancestor exists any more, and the view stays where it
                // is.
                if (!string.IsNullOrEmpty(parent))
                {
                    ViewModel?.NavigateToPath(parent);
                }
            }
        }

        /// <summary>シェルのプロパティダイアログを表示</summary>
        private void ShowProperties(string path)
        {
            // cbSize must hold the struct's size for the call to accept it. hwnd makes this window
            // the owner of the dialog.
            var info = new SHELLEXECUTEINFO
            {
                cbSize = Marshal.SizeOf<SHELLEXECUTEINFO>(),
                fMask = 0x0000000C, // SEE_MASK_INVOKEIDLIST
                hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle,
                lpVerb = "properties",
                lpFile = path,
                nShow = 5 // SW_SHOW
            };
            // A failure is only logged and no message is shown.
            if (!ShellExecuteEx(ref info))
            {
                AppLogger.Warn($"Properties dialog could not be shown for {path}", null);
            }
        }

        #endregion

        #region GPS 情報の編集・削除

        /// <summary>選択した写真に、入力した位置を書き込む（既定値は 1 枚目の位置）</summary>
        private async void EditGpsInfoMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var photos = SelectedPhotos();
            // An empty photo list returns silently, while a missing ExifTool is reported by
            // EnsureExifTool itself.
            if (photos.Count == 0 || !EnsureExifTool())
            {
                return;
            }

            double? defaultLat = null, defaultLng = null;
            // Only the first photo seeds the dialog. If its position cannot be read, the dialog
            // opens without a default.
            if (ExifGpsChecker.TryGetPosition(new ExifClass(photos[0].FullPath), out double lat0, out double lng0))
            {
                defaultLat = lat0;
                defaultLng = lng0;
            }

            var dialog = new GpsBatchEditWindow(photos.Count, defaultLat, defaultLng) { Owner = this };
            if (dialog.ShowDialog() != true || !dialog.IsConfirmed)
            {
                return;
            }

            // Copied into locals, so the lambda run on worker threads captures plain values
            // instead of the dialog.
            double lat = dialog.Latitude, lng = dialog.Longitude;
            // EnsureExifTool returned true above, so _exifToolService is set here.
            await ApplyToPhotos(photos, path => _exifToolService!.WriteGpsPosition(path, lat, lng));
        }

        /// <summary>確認の後、選択した写真の GPS 情報を削除する</summary>
        private async void RemoveGpsInfoMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var photos = SelectedPhotos();
            if (photos.Count == 0 || !EnsureExifTool())
            {
                return;
            }

            if (MessageBox.Show(
                    LocalizationHelper.JpEn($"{photos.Count} 件のファイルから GPS 情報を削除しますか？", $"Remove the GPS information from {photos.Count} file(s)?"),
                    aplTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            await ApplyToPhotos(photos, path => _exifToolService!.RemoveGpsInfo(path));
        }

        /// <summary>
        /// Uses the same filter as the menu's photos test, so the commands act on exactly the items
        /// that enabled them.
        /// </summary>
        private List<FileItem> SelectedPhotos()
            => SelectedFileItems.Where(i => !i.IsDirectory && ExifGpsChecker.IsSupportedMediaExtension(i.FullPath)).ToList();

        private bool EnsureExifTool()
        {
            if (_exifToolService != null)
            {
                return true;
            }
            MessageBox.Show(
                LocalizationHelper.JpEn("ExifTool が見つかりません。exiftool.exe をプログラムと同じフォルダか PATH に置いてください。",
                    "ExifTool was not found. Put exiftool.exe beside the program or on the PATH."),
                aplTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        /// <summary>
        /// Runs the ExifTool edit on each photo, then refreshes their GPS flags, the photo
        /// columns and the map; files that failed are listed in one message.
        /// </summary>
        private async Task ApplyToPhotos(List<FileItem> photos, Func<string, bool> edit)
        {
            var failed = new List<string>();
            foreach (var photo in photos)
            {
                string path = photo.FullPath;
                // Each edit runs off the UI thread, one file at a time. A false result only adds
                // the name to failed, and the loop goes on.
                if (!await Task.Run(() => edit(path)))
                {
                    failed.Add(photo.Name);
                }
                // The flag is read again from the file whether or not the edit succeeded, so it
                // reflects what the file holds now.
                photo.HasGpsInfo = await Task.Run(() => ExifGpsChecker.HasGpsInfo(path));
                // The old coordinate and address texts are blanked because they may no longer
                // match the file.
                photo.Latitude = string.Empty;
                photo.Longitude = string.Empty;
                photo.Address = string.Empty;
            }

            // Not awaited: the metadata reload keeps running while the map is redrawn.
            _ = LoadExifMetadataForVisibleItems();
            UpdateFileCountDisplay();
            // preserveMapCenter keeps the current map view. CancellationToken.None means nothing
            // can cancel this redraw.
            await UpdateMapWithCurrentFilesAsync(System.Threading.CancellationToken.None, preserveMapCenter: true);
            RefreshDetailsPanelForSelectedFile();

            if (failed.Count > 0)
            {
                MessageBox.Show(
                    LocalizationHelper.JpEn("次のファイルを更新できませんでした。\n", "The following files could not be updated.\n") + string.Join("\n", failed),
                    aplTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region 名前の変更

        /// <summary>
        /// A click on the item that was already the only selected one starts a rename after the
        /// system double-click time, unless a double click comes first.
        /// </summary>
        private void ScheduleRenameOnSlowClick(FileItem item, bool wasOnlySelected)
        {
            // Any pending rename is stopped first, so a click elsewhere never leaves an old rename
            // to fire.
            _renameDelayTimer?.Stop();
            // A rename needs two separate clicks on the same item. The first click makes the item
            // the only selection and _lastClickedItem. The second click, if the item is still the
            // only selection, starts the timer.
            if (wasOnlySelected && _lastClickedItem == item)
            {
                _renameDelayTimer ??= new DispatcherTimer();
                // GetDoubleClickTime is the system double-click interval in milliseconds. Waiting
                // that long lets a double click arrive first and stop the timer.
                _renameDelayTimer.Interval = TimeSpan.FromMilliseconds(GetDoubleClickTime());
                // Removing the handler before adding it keeps exactly one handler on the reused
                // timer.
                _renameDelayTimer.Tick -= RenameDelayTimer_Tick;
                _renameDelayTimer.Tick += RenameDelayTimer_Tick;
                _renameDelayTimer.Start();
            }
            _lastClickedItem = item;
        }

        private void RenameDelayTimer_Tick(object? sender, EventArgs e)
        {
            _renameDelayTimer?.Stop();
            // Checked again when the timer ticks: if the selection changed during the wait,
            // nothing is renamed.
            if (_lastClickedItem != null && FileListView.SelectedItems.Count == 1 && FileListView.SelectedItem == _lastClickedItem)
            {
                StartRename(_lastClickedItem);
            }
        }

        private void StartRename(FileItem item)
        {
            // 編集ボックスは詳細表示の名前列にしかない
            if (ViewModel?.CurrentViewMode != ViewMode.Details)
            {
                return;
            }
            // An edit already in progress ends without a rename, because its original name equals
            // oldName and CommitRename returns early.
            if (_currentEditingItem != null)
            {
                CommitRename(_originalEditingName ?? _currentEditingItem.Name);
            }
            _currentEditingItem = item;
            _originalEditingName = item.Name;
            FileListView.ScrollIntoView(item);
            // IsInEditMode drives the edit box's Visibility binding in the Name cell.
            item.IsInEditMode = true;

            // 編集ボックスが表示されたらフォーカスし、拡張子を除いた名前を選択
            Dispatcher.BeginInvoke(() =>
            {
                if (FileListView.ItemContainerGenerator.ContainerFromItem(item) is ListViewItem container
                    && FindVisibleTextBox(container) is TextBox box)
                {
                    // The box is bound one-way, so it may still show text from an earlier edit.
                    // Setting it with SetCurrentValue resets it to the current name and keeps the
                    // binding in place.
                    box.SetCurrentValue(TextBox.TextProperty, item.Name);
                    box.Focus();
                    // Example: for photo.jpg the first five characters, photo, are selected. For a
                    // folder the whole name is selected.
                    box.Select(0, item.IsDirectory ? box.Text.Length : Path.GetFileNameWithoutExtension(box.Text).Length);
                }
            }, DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Searches depth-first and counts only a visible TextBox, so a hidden box found on the way
        /// does not end the search.
        /// </summary>
        private static TextBox? FindVisibleTextBox(DependencyObject parent)
        {
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if ((child as TextBox)?.IsVisible == true)
                {
                    return (TextBox)child;
                }
                if (FindVisibleTextBox(child) is TextBox found)
                {
                    return found;
                }
            }
            return null;
        }

        private void RenameTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox box)
            {
                return;
            }
            if (e.Key == Key.Enter)
            {
                // Enter commits the name. Moving focus back to the list then raises
                // MainWindow_PreviewGotKeyboardFocus, but by that time _currentEditingItem is
                // null, so nothing is committed twice.
                CommitRename(box.Text);
                FileListView.Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                CancelRename();
                FileListView.Focus();
                e.Handled = true;
            }
        }

        private void RenameTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Only the box of the item still being edited commits. After Enter or Escape,
            // _currentEditingItem is already null.
            if (sender is TextBox box && box.DataContext == _currentEditingItem)
            {
                CommitRename(box.Text);
            }
        }

        /// <summary>名前の変更中に編集ボックス以外へフォーカスが移ったら変更を確定する</summary>
        private void MainWindow_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (_currentEditingItem != null && !(e.NewFocus is TextBox newBox && newBox.DataContext == _currentEditingItem))
            {
                // The box's text is used when focus leaves the edit box itself. Otherwise the
                // item's unchanged name is passed, which renames nothing.
                CommitRename(e.OldFocus is TextBox editBox && editBox.DataContext == _currentEditingItem ? editBox.Text : _currentEditingItem.Name);
            }
        }

        /// <summary>ツリーの選択が変わったら、一覧で進行中の名前の変更を確定する</summary>
        private void ExplorerTree_SelectedItemChangedForEdit(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (_currentEditingItem != null)
            {
                // The item's name still equals the original name, because the box binding is
                // one-way, so CommitRename returns without renaming and the typed text is
                // discarded.
                CommitRename(_currentEditingItem.Name);
            }
        }

        private void CancelRename()
        {
            if (_currentEditingItem != null)
            {
                // Hides the edit box. The typed text is never applied.
                _currentEditingItem.IsInEditMode = false;
            }
            _currentEditingItem = null;
            _originalEditingName = null;
        }

        /// <summary>
        /// Renames the file or folder being edited to the new name; an unchanged or empty name
        /// changes nothing, and a name already taken is refused with the existing message.
        /// </summary>
        private void CommitRename(string newName)
        {
            FileItem? item = _currentEditingItem;
            string? oldName = _originalEditingName;
            // The editing state is cleared before anything else, so focus events raised by the
            // message boxes below find no item and cannot commit again.
            CancelRename();
            if (item == null || oldName == null)
            {
                return;
            }

            // Example: '  a.jpg ' becomes 'a.jpg'. An empty result or an unchanged name returns
            // without any message.
            newName = newName.Trim();
            if (newName.Length == 0 || newName == oldName)
            {
                return;
            }

            string oldPath = item.FullPath;
            string newPath = Path.Combine(Path.GetDirectoryName(oldPath) ?? string.Empty, newName);
            // A change only in letter case, such as photo.jpg to Photo.jpg, skips the exists test,
            // because that test would find the file itself on a case-insensitive file system.
            bool caseOnly = string.Equals(newName, oldName, StringComparison.OrdinalIgnoreCase);
            if (!caseOnly && (File.Exists(newPath) || Directory.Exists(newPath)))
            {
                MessageBox.Show(LocalizationHelper.ErrorMessages.FileExists(newName), LocalizationHelper.ErrorMessages.FileExistsTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                if (item.IsDirectory)
                {
                    Directory.Move(oldPath, newPath);
                }
                else
                {
                    File.Move(oldPath, newPath);
                }
                // While this flag is set, FileListView_SelectionChanged ignores changes caused by
                // these property updates. The finally block resets it even if an update throws.
                _isUpdatingFromCode = true;
                try
                {
                    item.FullPath = newPath;
                    item.Name = newName;
                    // Folders keep their type. A file's type text is derived again from its new
                    // extension.
                    item.Type = item.IsDirectory ? item.Type : LocalizationHelper.GetFileTypeDisplayName(Path.GetExtension(newName));
                    item.OnPropertyChanged(nameof(FileItem.LocalizedType));
                }
                finally
                {
                    _isUpdatingFromCode = false;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Rename error: {oldPath} -> {newName}: {ex.Message}", ex);
                MessageBox.Show(LocalizationHelper.ErrorMessages.UnexpectedError(ex.Message), LocalizationHelper.ErrorMessages.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region キー操作

        /// <summary>
        /// Alt+←/→/↑ move through the history and up, F5 reloads the folder; in the file list
        /// Enter opens, Delete deletes, F2 renames and Ctrl+C/X/V copy, cut and paste.
        /// </summary>
        private async void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            // An exact comparison, so Alt combined with Ctrl or Shift does not count.
            bool alt = Keyboard.Modifiers == ModifierKeys.Alt;
            if (alt && key == Key.Left) { NavigateBack(); e.Handled = true; return; }
            if (alt && key == Key.Right) { NavigateForward(); e.Handled = true; return; }
            if (alt && key == Key.Up) { NavigateUp(); e.Handled = true; return; }
            if (key == Key.F5) { RefreshCurrentDirectory(); e.Handled = true; return; }

            // 以下は一覧にフォーカスがあり、名前の変更中でない場合のみ
            if (!FileListView.IsKeyboardFocusWithin || _currentEditingItem != null)
            {
                return;
            }

            // Also exact, so Ctrl+Shift+C is not treated as copy.
            bool ctrl = Keyboard.Modifiers == ModifierKeys.Control;
            if (key == Key.Enter && FileListView.SelectedItem is FileItem item)
            {
                OpenItem(item);
            }
            else if (key == Key.Delete && FileListView.SelectedItems.Count > 0)
            {
                DeletePaths(SelectedFileItems.Select(i => i.FullPath).ToList());
            }
            else if (key == Key.F2 && FileListView.SelectedItem is FileItem renameItem)
            {
                StartRename(renameItem);
            }
            else if (ctrl && (key == Key.C || key == Key.X))
            {
                CopySelection(isCut: key == Key.X);
            }
            else if (ctrl && key == Key.V)
            {
                // await の後では遅いので、先に処理済みにする
                e.Handled = true;
                await PasteInto(ViewModel?.CurrentPath);
            }
            else
            {
                return;
            }
            // Every branch except the last reaches this line. The Ctrl+V branch has already set
            // it.
            e.Handled = true;
        }

        /// <summary>
        /// Typing in the list selects the first item whose name starts with what was typed; a
        /// pause longer than TypeAheadTimeoutMs starts a new search.
        /// </summary>
        private void FileListView_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Typing is ignored during a rename, because the edit box takes the text, and for
            // control characters such as backspace.
            if (_currentEditingItem != null || string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0]) || ViewModel == null)
            {
                return;
            }

            DateTime now = DateTime.Now;
            // Example: 'a' and then 'b' within the timeout searches for 'ab'. A 'c' after a longer
            // pause searches for 'c' alone.
            if ((now - _lastTypeAheadTime).TotalMilliseconds > TypeAheadTimeoutMs)
            {
                _typeAheadSearchString = string.Empty;
            }
            _lastTypeAheadTime = now;
            _typeAheadSearchString += e.Text;

            // Matches the displayed LocalizedName without regard to case and takes the first match
            // in list order.
            FileItem? match = ViewModel.FileItems.FirstOrDefault(i => i.LocalizedName.StartsWith(_typeAheadSearchString, StringComparison.CurrentCultureIgnoreCase));
            if (match != null)
            {
                FileListView.SelectedItem = match;
                FileListView.ScrollIntoView(match);
                (FileListView.ItemContainerGenerator.ContainerFromItem(match) as ListViewItem)?.Focus();
            }
            // Handled even when nothing matches, so the typed characters do not reach the list.
            e.Handled = true;
        }

        #endregion
    }
}
