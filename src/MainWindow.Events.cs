/*
 * This sets up the main window and reacts to its view model, the file list, the folder tree and
 * the address bar. Setup fills the title and the texts that no binding provides, puts an edit box
 * into the detail view's Name column, sorts by header clicks, and wires the address box and
 * breadcrumb. A folder change updates the history, the address text and the breadcrumb, and
 * cancels the running photo-column load. Load completion starts a new load, chained behind the
 * previous one through _photoColumnsLoad and _photoColumnsCts. A selection change updates the
 * preview, the map and the details panel, and cancels the update of the change before it. The file
 * helpers keep a per-folder answer on whether the current folder can be written.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;

namespace MapPhotoExplorer
{
    /// <summary>
    /// 画面の初期化と、ファイル一覧・ツリー・ビューモデルのイベント処理
    /// </summary>
    public partial class MainWindow : Window
    {
        // 書き込み可否の確認結果（ドラッグ中に毎回ファイルを作らないよう、フォルダごとに覚える）
        private string? _writableCheckPath;
        /// <summary>
        /// Valid only for _writableCheckPath. A different folder path triggers a new probe.
        /// </summary>
        private bool _writableCheckResult;
        // 読み込み中の写真列（一覧が替わると止める）
        private Task? _photoColumnsLoad;
        /// <summary>
        /// Replaced with a new source on each load completion. Cancelling it on a folder change
        /// stops the load waiting on it.
        /// </summary>
        private CancellationTokenSource _photoColumnsCts = new();

        #region 初期化

        /// <summary>ウィンドウタイトルにアプリ名とバージョンを表示</summary>
        private void SetWindowTitle()
        {
            Version? version = Assembly.GetExecutingAssembly().GetName().Version;
            Title = version != null ? $"{aplTitle} v{version.Major}.{version.Minor}.{version.Build}" : aplTitle;
        }

        /// <summary>
        /// Texts of the named elements that no binding fills: the ones without a view model text,
        /// the button labels and the drop-down menu.
        /// </summary>
        private void InitializeLocalizedUI()
        {
            // A failure here is only logged, so a missing text does not stop the window from
            // starting.
            try
            {
                ExtraLargeIconMenuItem.Header = LocalizationHelper.JpEn("特大アイコン", "Extra large icons");
                OsmTopoMenuItem.Header = LocalizationHelper.JpEn("地形図 (OpenTopoMap)", "Topographic (OpenTopoMap)");
                ClickExifMenuItem.Header = LocalizationHelper.JpEn("クリックで詳細情報を表示", "Show details on click");
                UpdateMapTypeButton(_currentMapType);
                UpdateMarkerButton(_currentMarkerType, LocalizationHelper.UI.Marker);
                UpdateDropDownMenuItems();
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error initializing localized UI: {ex.Message}", ex);
            }
        }

        /// <summary>詳細パネルの見出し・ラベル・ボタンの文字列を更新</summary>
        private void UpdateFileInfoPanelLabels()
        {
            try
            {
                DetailsPanelExifHeader.Text = LocalizationHelper.UI.ExifInfo;
                DetailsPanelFileInfoHeader.Text = LocalizationHelper.UI.FileInfo;
                FileCreationTimeLabel.Text = LocalizationHelper.UI.CreationDate;
                FileLastWriteTimeLabel.Text = LocalizationHelper.UI.ModificationDate;
                SaveFileInfoButton.Content = LocalizationHelper.UI.AlignToPhotoDate;
                CopyDetailsButton.Content = LocalizationHelper.UI.CopyToClipboard;
                DetailsPanelLocationLoading.Text = LocalizationHelper.UI.Loading;
                DetailsPanelNoInfo.Text = LocalizationHelper.UI.NoGpsInfo;
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error updating file info panel labels: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// The Name column shows an edit box while its item is being renamed. The view model
        /// rebuilds the detail view on every column toggle, so ViewModel_PropertyChanged puts the
        /// template on each new view too.
        /// </summary>
        private void SetupCustomNameCellTemplate()
        {
            if (ViewModel != null)
            {
                ApplyNameCellTemplate(ViewModel.DetailView);
            }
        }

        private void ApplyNameCellTemplate(GridView detailView)
        {
            // 名前列はマーカー番号列の次（2 列目）。適用済みのビューには再適用しない
            if (detailView.Columns.Count < 2 || detailView.Columns[1].CellTemplate?.VisualTree?.Type == typeof(Grid))
            {
                return;
            }

            // One-way binding: typing does not change Name, and CommitRename reads the box's text
            // instead.
            var editBox = new FrameworkElementFactory(typeof(TextBox));
            editBox.SetBinding(TextBox.TextProperty, new Binding(nameof(FileItem.Name)) { Mode = BindingMode.OneWay });
            // The box is shown only while the row's item has IsInEditMode set.
            editBox.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(FileItem.IsInEditMode)) { Converter = new BooleanToVisibilityConverter() });
            editBox.SetValue(FrameworkElement.MinWidthProperty, 120.0);
            // Handlers added on the factory are attached to every box the template creates.
            editBox.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(RenameTextBox_KeyDown));
            editBox.AddHandler(UIElement.LostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(RenameTextBox_LostKeyboardFocus));

            // The original cell content and the edit box share one Grid cell, so the box covers
            // the name. The Grid root is also what marks a column as already done.
            var grid = new FrameworkElementFactory(typeof(Grid));
            grid.AppendChild(detailView.Columns[1].CellTemplate.VisualTree);
            grid.AppendChild(editBox);
            detailView.Columns[1].CellTemplate = new DataTemplate { VisualTree = grid };
        }

        /// <summary>
        /// A click on a detail-view column header sorts by it through the view model, which puts
        /// ▲/▼ on the header. Resizing a column by its gripper raises no header click, so it does
        /// not sort.
        /// </summary>
        private void SetupHeaderClickHandling()
        {
            FileListView.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((sender, e) =>
            {
                // The Padding header, the filler area to the right of the last column, is skipped,
                // and only headers whose content is a string are used.
                if (e.OriginalSource is GridViewColumnHeader { Role: not GridViewColumnHeaderRole.Padding, Column.Header: string header })
                {
                    // The sort arrows are removed first, so a header reading "Name ▲" is passed as
                    // "Name".
                    ViewModel?.HandleHeaderClick(header.Replace("▲", "").Replace("▼", "").Trim());
                }
            }));
        }

        /// <summary>
        /// Address bar: Enter goes to the typed folder, Esc and leaving it restore the current
        /// folder, a click into it selects the whole path, and a folder picked from the history
        /// list opens.
        /// </summary>
        private void SetupAddressTextBoxBehavior()
        {
            AddressComboBox.PreviewKeyDown += (sender, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    // Surrounding quotes are trimmed, so a pasted path such as "C:\Photos" still
                    // works.
                    string path = AddressComboBox.Text.Trim().Trim('"');
                    if (Directory.Exists(path))
                    {
                        ViewModel?.NavigateToPath(path);
                        FileListView.Focus();
                    }
                    else
                    {
                        MessageBox.Show(LocalizationHelper.ErrorMessages.PathNotFound(path), aplTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                        // An unknown path is reported and the box goes back to the current folder.
                        AddressComboBox.Text = ViewModel?.CurrentPath ?? string.Empty;
                    }
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    AddressComboBox.Text = ViewModel?.CurrentPath ?? string.Empty;
                    FileListView.Focus();
                    e.Handled = true;
                }
            };
            AddressComboBox.LostKeyboardFocus += (sender, e) =>
            {
                // Focus moving into the combo box's own parts, such as its drop-down, keeps the
                // typed text.
                if (!AddressComboBox.IsKeyboardFocusWithin)
                {
                    AddressComboBox.Text = ViewModel?.CurrentPath ?? string.Empty;
                }
            };
            AddressComboBox.GotKeyboardFocus += (sender, e) =>
            {
                // Focus that comes with a mouse press selects all on the release, so the press
                // does not put the caret over the selection.
                if (Mouse.LeftButton == MouseButtonState.Pressed)
                {
                    _addressTextBoxSelectOnMouseUp = true;
                }
                else
                {
                    GetAddressTextBox()?.SelectAll();
                }
            };
            AddressComboBox.PreviewMouseLeftButtonUp += (sender, e) =>
            {
                if (_addressTextBoxSelectOnMouseUp)
                {
                    _addressTextBoxSelectOnMouseUp = false;
                    GetAddressTextBox()?.SelectAll();
                }
            };
            AddressComboBox.DropDownClosed += (sender, e) =>
            {
                // Only a different folder that still exists navigates. Closing the list on the
                // current path or on a missing folder does nothing.
                if (AddressComboBox.SelectedItem is string path
                    && !string.Equals(path, ViewModel?.CurrentPath, StringComparison.OrdinalIgnoreCase)
                    && Directory.Exists(path))
                {
                    ViewModel?.NavigateToPath(path);
                }
            };
        }

        private TextBox? GetAddressTextBox()
            => AddressComboBox.Template?.FindName("PART_EditableTextBox", AddressComboBox) as TextBox;

        /// <summary>現在のフォルダのパンくずリスト（フォルダごとのボタン、クリックでそのフォルダへ移動）</summary>
        private void BuildBreadcrumb()
        {
            BreadcrumbPanel.Children.Clear();
            string? path = ViewModel?.CurrentPath;
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            string? folder = path;
            var folders = new System.Collections.Generic.List<string>();
            // Example: C:\Photos\2020 gives C:\, C:\Photos and C:\Photos\2020, root first, because
            // GetDirectoryName returns null at the root.
            while (!string.IsNullOrEmpty(folder))
            {
                folders.Insert(0, folder);
                folder = Path.GetDirectoryName(folder);
            }

            foreach (string target in folders)
            {
                if (BreadcrumbPanel.Children.Count > 0)
                {
                    BreadcrumbPanel.Children.Add(new TextBlock { Text = "›", Margin = new Thickness(2, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center });
                }
                // GetFileName is empty for a root such as C:\, so that button shows the whole root
                // path.
                string name = Path.GetFileName(target);
                var button = new Button
                {
                    Content = string.IsNullOrEmpty(name) ? target : name,
                    Tag = target,
                    Padding = new Thickness(4, 0, 4, 0),
                    Background = Brushes.Transparent,
                    BorderBrush = Brushes.Transparent
                };
                // Each button carries its target folder in Tag, so one lambda serves every button.
                button.Click += (sender, e) => ViewModel?.NavigateToPath((string)((Button)sender).Tag);
                BreadcrumbPanel.Children.Add(button);
            }
        }

        #endregion

        #region ビューモデル

        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (ViewModel == null)
            {
                return;
            }

            if (e.PropertyName == nameof(MainViewModel.CurrentPath))
            {
                // The folder changed, so the photo-column load for the old list is cancelled.
                _photoColumnsCts.Cancel();
                // Moves made by Back or Forward are not recorded again in the history.
                if (!_isNavigatingFromHistory)
                {
                    AddToNavigationHistory(ViewModel.CurrentPath);
                }
                UpdateNavigationButtons();
                // 履歴リストの並べ替え（選択項目の削除）の後に表示するよう遅らせる
                Dispatcher.BeginInvoke(() => AddressComboBox.Text = ViewModel.CurrentPath, DispatcherPriority.Background);
                BuildBreadcrumb();
            }
            else if (e.PropertyName == nameof(MainViewModel.DetailView))
            {
                // Put the edit box back into each new detail view, since it is built without one.
                ApplyNameCellTemplate(ViewModel.DetailView);
                if (ViewModel.CurrentViewMode == ViewMode.Details)
                {
                    // The new view is shown only in Details mode. Other modes keep the view they
                    // have.
                    FileListView.View = ViewModel.DetailView;
                }
            }
        }

        private void FileItems_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateFileCountDisplay();
        }

        /// <summary>読み込みの進捗バーと段階の表示</summary>
        private void ViewModel_GpsLoadingProgress(object? sender, GpsLoadingProgressEventArgs e)
        {
            // 100% は読み込みの完了：完了の通知より後に届くこともあるので、バーを再び表示しない
            Visibility visibility = e.PercentageDouble >= 100 ? Visibility.Collapsed : Visibility.Visible;
            LoadingProgressBar.Visibility = visibility;
            LoadingProgressText.Visibility = visibility;
            LoadingProgressBar.Value = e.PercentageDouble;
            string stageText = e.Stage switch
            {
                ProgressStage.FileListReading => LocalizationHelper.ProgressMessages.FileListReading,
                ProgressStage.FileListPreparing => LocalizationHelper.ProgressMessages.FileListPreparing,
                ProgressStage.FileListDisplaying => LocalizationHelper.ProgressMessages.FileListDisplaying,
                ProgressStage.IconLoading => LocalizationHelper.ProgressMessages.IconLoading,
                ProgressStage.GpsLoading => LocalizationHelper.ProgressMessages.GpsLoading,
                _ => LocalizationHelper.ProgressMessages.Processing
            };
            // The bar uses the fractional value, while the text shows e.Percentage.
            LoadingProgressText.Text = $"{stageText} {e.Percentage}%";
        }

        /// <summary>
        /// The folder is loaded: the progress is hidden, the counts updated, and the shown photo
        /// columns and the thumbnails of an icon view are loaded, which a newly opened folder gets
        /// no other way.
        /// </summary>
        private void ViewModel_GpsLoadingCompleted(object? sender, EventArgs e)
        {
            LoadingProgressBar.Visibility = Visibility.Collapsed;
            LoadingProgressText.Visibility = Visibility.Collapsed;
            UpdateFileCountDisplay();
            if (ViewModel == null)
            {
                return;
            }

            // The view model raises this once for the icons and once for the GPS pass, and a
            // folder left early raises it too: each time, the running column load is stopped and
            // a new one for the list now shown follows it.
            _photoColumnsCts.Cancel();
            _photoColumnsCts = new CancellationTokenSource();
            // The previous task is passed in, so each new load waits for the one before it and
            // loads started here run one after another.
            _photoColumnsLoad = LoadPhotoColumnsAsync(_photoColumnsLoad, _photoColumnsCts.Token);
            if (ViewModel.CurrentViewMode != ViewMode.Details)
            {
                // Icon views get their thumbnails through ApplyViewMode. Not awaited.
                _ = ApplyViewMode(ViewModel.CurrentViewMode);
            }
        }

        /// <summary>表示中の写真列（サイズ・解像度、撮影日時などのメタデータ）を、前の読み込みが終わってから順に読み込む</summary>
        private async Task LoadPhotoColumnsAsync(Task? previous, CancellationToken token)
        {
            if (previous != null)
            {
                await previous;
            }
            // Cancelled while waiting, because the folder changed or a newer load was started.
            if (token.IsCancellationRequested)
            {
                return;
            }
            // Sizes and resolutions are read only if at least one of those columns is shown. The
            // Exif metadata is loaded every time.
            if (ViewModel != null && (ViewModel.ShowImageWidth || ViewModel.ShowImageHeight ||
                ViewModel.ShowHorizontalResolution || ViewModel.ShowVerticalResolution))
            {
                await LoadImageMetadataForVisibleItems(token);
            }
            await LoadExifMetadataForVisibleItems(token);
        }

        #endregion

        #region ファイル一覧・ツリー

        /// <summary>
        /// A selection change redraws the map for the selected photos, shows the preview of a
        /// single selected image and the details of the first selected file. A newer change
        /// cancels the map update of the one before.
        /// </summary>
        private async void FileListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes caused by code, such as a rename updating its item, are ignored.
            if (_isUpdatingFromCode)
            {
                return;
            }

            try
            {
                // Cancels the map update of the previous selection change, which ends at its next
                // token check.
                _selectionChangedCts?.Cancel();
                _selectionChangedCts = new CancellationTokenSource();
                CancellationToken token = _selectionChangedCts.Token;

                var selected = FileListView.SelectedItems.Cast<FileItem>().ToList();
                FileItem? first = selected.FirstOrDefault();
                _currentSelectedFileName = first?.Name;

                // Only a single selected file gets a preview path, and null clears the preview.
                // This runs before the token checks, so even a change that has since been
                // superseded updates the preview.
                await UpdatePreviewImageAsync(selected.Count == 1 && !first!.IsDirectory ? first.FullPath : null);

                await ShowLoadingMessageAsync();
                if (token.IsCancellationRequested)
                {
                    return;
                }
                await UpdateMapWithCurrentFilesAsync(token);
                if (token.IsCancellationRequested)
                {
                    return;
                }

                // If the details panel is open and the first file has cached GPS data, its details
                // are shown from the marker data. Otherwise the panel is refreshed.
                if (first != null && DetailsPanel.Visibility == Visibility.Visible && _gpsDataCache.ContainsKey(first.Name))
                {
                    ShowFileDetailsFromMarker(first.Name);
                }
                else
                {
                    RefreshDetailsPanelForSelectedFile();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error handling selection change: {ex.Message}", ex);
            }
        }

        /// <summary>ツリー下のプレビューに、選択された画像 1 枚を向きを補正して表示</summary>
        private async Task UpdatePreviewImageAsync(string? filePath)
        {
            // The path already shown, null included, returns at once, so selecting the same file
            // again does not reload it.
            if (string.Equals(filePath, _currentPreviewFilePath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // Stored before the load, so a newer call overwrites it and the check after the await
            // drops this result.
            _currentPreviewFilePath = filePath;
            if (filePath == null || !ExifGpsChecker.IsSupportedMediaExtension(filePath))
            {
                TreeViewPreviewImage.Source = null;
                return;
            }

            ImageSource? image = null;
            try
            {
                // Videos use the shell thumbnail. Images are loaded with their orientation
                // applied. Both are limited to 300 pixels, and both are loaded off the UI thread.
                image = await Task.Run(() => VideoFileHelper.IsVideoFile(filePath)
                    ? ShellThumbnail.GetThumbnail(filePath, 300, 300, false)
                    : LoadImageWithOrientation(filePath, 300));
            }
            catch (Exception ex)
            {
                // 読めない画像はプレビューなしで表示し、地図と詳細パネルの更新は続ける
                AppLogger.Warn($"Preview could not be loaded for {filePath}: {ex.Message}", ex);
            }
            // 読み込み中に別のファイルが選ばれた場合は表示しない
            if (string.Equals(filePath, _currentPreviewFilePath, StringComparison.OrdinalIgnoreCase))
            {
                TreeViewPreviewImage.Source = image;
            }
        }

        /// <summary>
        /// Records where a drag may start; a double click opens the item (a folder in the list, a
        /// file in its program), and a second slow click on the only selected item renames it.
        /// </summary>
        private void FileListView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            RecordDragStartPoint(e);
            // The click may hit any inner visual, so the source is walked up to its ListViewItem.
            var container = this.GetParentOfType<ListViewItem>(e.OriginalSource as DependencyObject);
            // A click outside any item, or on the item being renamed, only records the drag start.
            if (container?.DataContext is not FileItem item || item.IsInEditMode)
            {
                return;
            }

            if (e.ClickCount == 2)
            {
                // A double click stops any rename that its first click scheduled.
                _renameDelayTimer?.Stop();
                _lastClickedItem = null;
                OpenItem(item);
                e.Handled = true;
                return;
            }

            // Read in the preview phase, before the click changes the selection, so this is true
            // only when the item was already the sole selection.
            ScheduleRenameOnSlowClick(item, container.IsSelected && FileListView.SelectedItems.Count == 1);
        }

        /// <summary>開く：フォルダは一覧で、ファイルは関連付けられたアプリで開く</summary>
        private void OpenItem(FileItem item)
        {
            if (item.IsDirectory)
            {
                ViewModel?.NavigateToPath(item.FullPath);
            }
            else
            {
                OpenPathInDefaultApp(item.FullPath);
            }
        }

        /// <summary>ツリーで選択されたフォルダを一覧に表示</summary>
        private void ExplorerTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // The current folder is skipped, so selecting its node again does not reload the list.
            if (e.NewValue is FileSystemItem { IsDirectory: true } item
                && Directory.Exists(item.FullPath)
                && !string.Equals(item.FullPath, ViewModel?.CurrentPath, StringComparison.OrdinalIgnoreCase))
            {
                ViewModel?.NavigateToPath(item.FullPath);
            }
        }

        #endregion

        #region ファイル操作の補助

        /// <summary>ファイルやフォルダを関連付けられたアプリ（フォルダはエクスプローラー）で開く</summary>
        private void OpenPathInDefaultApp(string path)
        {
            try
            {
                // With UseShellExecute, the shell opens a file in its associated program, a folder
                // in Explorer and a URL in the browser.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error opening {path}: {ex.Message}", ex);
                MessageBox.Show(LocalizationHelper.ErrorMessages.CannotOpenFile(ex.Message), aplTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Whether files can be written into the current folder, found by creating and deleting a
        /// probe file; the answer is kept for the folder, since drags ask on every mouse move.
        /// </summary>
        private bool IsCurrentDirectoryWritable()
        {
            string? path = ViewModel?.CurrentPath;
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                return false;
            }
            // Same folder as the last probe: the stored answer is returned without touching the
            // disk.
            if (string.Equals(path, _writableCheckPath, StringComparison.OrdinalIgnoreCase))
            {
                return _writableCheckResult;
            }

            // Stored before the probe, so the result below belongs to this path whether the probe
            // succeeds or not.
            _writableCheckPath = path;
            try
            {
                // CreateNew with a random name never overwrites an existing file. DeleteOnClose
                // removes the probe file when the using block ends.
                using (new FileStream(Path.Combine(path, Path.GetRandomFileName()), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                {
                }
                _writableCheckResult = true;
            }
            catch (Exception ex)
            {
                AppLogger.Trace($"Folder is not writable: {path}: {ex.Message}", ex);
                _writableCheckResult = false;
            }
            return _writableCheckResult;
        }

        /// <summary>フォルダを中身ごと再帰的にコピーする（既存のファイルは上書きしない）</summary>
        private static void CopyDirectory(string sourceDir, string destinationDir)
        {
            Directory.CreateDirectory(destinationDir);
            foreach (string file in Directory.GetFiles(sourceDir))
            {
                // With overwrite set to false, a file that already exists makes File.Copy throw.
                // That exception ends the whole copy, leaving what was copied so far.
                File.Copy(file, Path.Combine(destinationDir, Path.GetFileName(file)), false);
            }
            foreach (string directory in Directory.GetDirectories(sourceDir))
            {
                // Each subfolder is copied under the same name inside the destination,
                // depth-first.
                CopyDirectory(directory, Path.Combine(destinationDir, Path.GetFileName(directory)));
            }
        }

        /// <summary>"True"/"False" の属性を読み、あれば setter に渡す（SaveHeaderSettings の書式）</summary>
        private static void LoadBoolAttribute(XmlNode node, string attributeName, Action<bool> setter)
        {
            string? value = node.Attributes?[attributeName]?.Value;
            // A missing attribute or any text other than True or False leaves the setter uncalled,
            // so the current value stays.
            if (bool.TryParse(value, out bool result))
            {
                setter(result);
            }
        }

        #endregion
    }
}
