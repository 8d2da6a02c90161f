/*
 * Builds the main window and its view-mode switching, and holds state shared with the other
 * partial files. The constructor applies the UI language first, then creates the controls and the
 * LocalApplicationData folder. It points settingFile at setting.xml there, installs a new
 * MainViewModel as DataContext, wires control and view-model events, and only then loads settings.
 * Choosing a view mode updates the view model, swaps the file list between the view model's
 * DetailView and an icon template, and regenerates thumbnails under a limit of four concurrent
 * items. Single values such as ViewMode and IconSize are handed to SettingsSaveScheduler, which
 * edits that one node in the existing XML instead of rewriting the whole file.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Threading;
using MapPhotoExplorer.Services;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Media.Imaging;
using System.Xml;

namespace MapPhotoExplorer
{
    /// <summary>
    /// MainWindow のコア機能とコンストラクタを定義する partial class。
    /// </summary>
    public partial class MainWindow : Window
    {
        #region フィールド
        // マーカー種類フィールド（マップ生成時に使用する現在のマーカー名）
        private string _currentMarkerType = "Default";
        // アドレスコピー用クリップボードデータと最終クリック時刻
        private bool _popupClickExif = true;
        /// <summary>
        /// Monitoring is started in the constructor.
        /// </summary>
        private ClipboardData _clipboardData = new ClipboardData();
        /// <summary>
        /// DateTime.MinValue means no click has been recorded yet.
        /// </summary>
        private DateTime _lastClickTime = DateTime.MinValue;
        /// <summary>ナビゲーション履歴：戻るボタンと進むボタンで使用するパスの履歴</summary>
        private List<string> _navigationHistory = new List<string>();
        /// <summary>現在のナビゲーション履歴のインデックス</summary>
        private int _currentHistoryIndex = -1;

        // マップタイプ
        internal string _currentMapType = "OsmStandard";
        // ズームレベル（マップ生成・ズーム処理で使用）
        internal int _mapZoomLevel = 15;
        /// <summary>GPSデータキャッシュ：ファイルパスをキーとしたGPSデータのキャッシュ（パフォーマンス向上・再利用）</summary>
        private System.Collections.Concurrent.ConcurrentDictionary<string, GpsData> _gpsDataCache = new System.Collections.Concurrent.ConcurrentDictionary<string, GpsData>();
        /// <summary>地名キャッシュ：座標をキーとした地名のキャッシュ（パフォーマンス向上・再利用）</summary>
        internal System.Collections.Concurrent.ConcurrentDictionary<string, string> _locationCache = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
        /// <summary>
        /// Initial value; LoadDetailsPanelSettings overwrites it when the settings file has a
        /// details element.
        /// </summary>
        private bool _isDetailsPanelVisible = true;
        /// <summary>
        /// Each save is scheduled under a key; this file uses "IconSize" and "ViewMode".
        /// </summary>
        private readonly SettingsSaveScheduler _settingsScheduler = new SettingsSaveScheduler();
        /// <summary>
        /// Default CSV name, used until LoadCsvSettings finds a non-empty fileName.
        /// </summary>
        private string _lastCsvFileName = "list.csv";
        /// <summary>
        /// Empty until LoadLastFolderSettings reads a non-empty path.
        /// </summary>
        private string _lastFolderPath = string.Empty;
        /// <summary>
        /// Text typed so far for type-ahead search, paired with the time of the last keystroke
        /// below.
        /// </summary>
        private string _typeAheadSearchString = ""; // タイプアヘッド検索用
        private DateTime _lastTypeAheadTime = DateTime.MinValue; // タイプアヘッド検索の最終時刻
        /// <summary>アプリのローカルデータフォルダ（setting.xml・WebView2 データ・地図サムネイル。地図ページには https://MapFiles/ として公開）</summary>
        internal static readonly string localAppFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LormeRia", "MapPhotoExplorer");
        /// <summary>アプリケーション名（ウィンドウタイトル・メッセージボックスの見出し）</summary>
        private const string aplTitle = "MapPhotoExplorer";
        /// <summary>Google Maps API キー（設定ダイアログで変更、設定ファイルには暗号化して保存）</summary>
        internal string googleMapsApiKey = string.Empty;
        /// <summary>ExifTool サービス（ExifTool が見つからない場合は null）</summary>
        private readonly ExifToolService? _exifToolService = ExifToolService.TryCreate();
        /// <summary>Nominatim への要求を 1 件ずつに制限する</summary>
        private readonly SemaphoreSlim _nominatimSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>最後の Nominatim 要求の完了時刻（UTC）</summary>
        private DateTime _nominatimLastRequest = DateTime.MinValue;

        #endregion

        #region 初期化・ビューモデル
        /// <summary>データコンテキストに設定されたビューモデル</summary>
        private MainViewModel? ViewModel => DataContext as MainViewModel;

        /// <summary>メインウィンドウのコンストラクタ：言語設定・UI初期化・ビューモデルのセットアップ</summary>
        public MainWindow()
        {
            // 言語設定を読み込んで適用（InitializeComponent()の前に実行）
            LocalizationHelper.LoadLanguageSetting(); // ユーザー設定を優先
            LocalizationHelper.SetLanguage(LocalizationHelper.GetUserLanguage()); // 表示言語を決定

            // InitializeComponent creates the named controls (FileListView, ExplorerTree, the
            // buttons) that every later step references, so all wiring must follow it.
            InitializeComponent();

            // ローカルアプリケーションデータフォルダが存在しない場合は作成
            if (!Directory.Exists(localAppFolder)) Directory.CreateDirectory(localAppFolder);

            // 設定ファイルのパスを localAppFolder 配下の setting.xml に設定
            settingFile = Path.Combine(localAppFolder, "setting.xml");

            // ビューモデルを作成してデータコンテキストに設定（データバインディングの基盤）
            MainViewModel viewModel = new MainViewModel();
            // The ViewModel property simply casts DataContext, so it returns null until this
            // assignment.
            DataContext = viewModel;

            // ウィンドウタイトルの設定（アプリ名とバージョンを表示）
            SetWindowTitle();
            
            // UI要素を明示的に更新（言語選択画面で変更された言語を反映）
            InitializeLocalizedUI();
            // Runs after the language is set, so the panel labels use the chosen language.
            UpdateFileInfoPanelLabels(); // 情報パネルのラベル更新
            
            // ファイル名欄の編集機能を設定
            SetupCustomNameCellTemplate();
            
            // ヘッダークリック処理を改善（ドラッグ時のみ列幅自動調整）
            SetupHeaderClickHandling();
            
            // アドレスバーのTextBox動作を改善（Escape、クリック時の全選択、フォーカス外れ時の復元）
            SetupAddressTextBoxBehavior();
            
            // ツールチップをローカライズ対応で設定
            SetupTooltipsForLocalization();
            
            // MainWindowがキーボードイベントを受け取れるように明示的にFocusableをtrueに設定
            Focusable = true;
            
            // Keyboard focus changes anywhere in the window pass through this preview handler
            // first.
            PreviewGotKeyboardFocus += MainWindow_PreviewGotKeyboardFocus;

            // ファイル一覧の右クリックメニューイベントを追加
            FileListView.ContextMenuOpening += FileListView_ContextMenuOpening;
            // ファイル一覧の選択変更を表示
            FileListView.SelectionChanged += FileListView_SelectionChanged;
            // ファイル一覧のマウス左ボタン押下を共通メニュー用に有効化
            FileListView.PreviewMouseLeftButtonDown += FileListView_PreviewMouseLeftButtonDown;
           

            // クリップボード監視開始
            _clipboardData.StartMonitoring();

            // Explorerツリーの右クリックメニューイベントを追加
            ExplorerTree.ContextMenuOpening += ExplorerTree_ContextMenuOpening;
            // A second SelectedItemChanged handler for the tree, used for editing.
            ExplorerTree.SelectedItemChanged += ExplorerTree_SelectedItemChangedForEdit;

            // ナビゲーションボタンの初期状態を更新
            UpdateNavigationButtons();


            // ビューモデルのプロパティ変更を監視（GPS・位置情報の更新に対応）
            if (ViewModel != null)
            {
                // These subscriptions come before LoadSettings, so any view-model changes made
                // while loading already reach the handlers.
                ViewModel.PropertyChanged += ViewModel_PropertyChanged;
                ViewModel.FileItems.CollectionChanged += FileItems_CollectionChanged;
                ViewModel.GpsLoadingProgress += ViewModel_GpsLoadingProgress;
                ViewModel.GpsLoadingCompleted += ViewModel_GpsLoadingCompleted;
            }

            // アプリケーション起動時に設定を読み込む
            LoadSettings();

            // 表示モードメニューの状態を更新
            UpdateHeaderDisplayMenuState();
        }

        /// <summary>ツールチップをローカライズ用に設定する</summary>
        private void SetupTooltipsForLocalization()
        {
            // A failure here only logs a warning and leaves the remaining tooltips unset.
            try
            {
                // 戻るボタンのツールチップ
                BackButton.ToolTip = LocalizationHelper.JpEn("戻る (Alt+←)", "Back (Alt+←)");
                
                // 進むボタンのツールチップ
                ForwardButton.ToolTip = LocalizationHelper.JpEn("進む (Alt+→)", "Forward (Alt+→)");
                
                // 上へボタンのツールチップ
                UpButton.ToolTip = LocalizationHelper.JpEn("上へ (Alt+↑)", "Up (Alt+↑)");
                
                // 更新ボタンのツールチップ
                RefreshButton.ToolTip = LocalizationHelper.JpEn("更新 (F5)", "Refresh (F5)");
                
                // ドロップダウンボタンのツールチップ
                DropDownButton.ToolTip = LocalizationHelper.UI.MoreOptions;
                
                // マップタイプボタンのツールチップ
                if (MapTypeButton != null)
                {
                    // Only this button is null-checked; the others are assumed to exist.
                    MapTypeButton.ToolTip = LocalizationHelper.UI.MapType;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error setting up tooltips: {ex.Message}", ex);
            }
        }

        /// <summary>ドロップダウンメニューの処理</summary>
        private void DropDownButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Buttons without a ContextMenu do nothing.
                if (sender is Button button && button.ContextMenu != null)
                {
                    // コンテキストメニューを表示位置を明示的に反映して表示
                    button.ContextMenu.PlacementTarget = button;
                    // A menu opened through IsOpen rather than a right click needs an explicit
                    // PlacementTarget, so that Bottom places it directly below the button.
                    button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                    button.ContextMenu.IsOpen = true;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error opening dropdown menu: {ex.Message}", ex);
            }
        }

        /// <summary>表示ボタンのドロップダウンメニュー処理</summary>
        private void ViewButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button && button.ContextMenu != null)
                {
                    // コンテキストメニューを表示位置を明示的に反映して表示
                    button.ContextMenu.PlacementTarget = button;
                    button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                    // Same placement as DropDownButton_Click, for the view button's menu.
                    button.ContextMenu.IsOpen = true;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error opening view menu: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// The view-mode and column items are refreshed each time the menu opens (its Opened
        /// event, raised for a left click's IsOpen too), so the check marks follow the current state.
        /// </summary>
        private void ViewButton_ContextMenuOpening(object sender, RoutedEventArgs e)
        {
            // Both the view-mode check marks and the column check marks are refreshed.
            UpdateViewModeMenuState();
            UpdateHeaderDisplayMenuState();
        }

        /// <summary>表示モードメニューアイテムのクリック処理</summary>
        private void ViewModeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is MenuItem menuItem && menuItem.Tag is string tag)
                {
                    if (DataContext is MainViewModel viewModel)
                    {
                        // Any unrecognized or missing tag falls back to Details. Example: Tag
                        // "LargeIcon" maps to ViewMode.LargeIcon.
                        ViewMode newViewMode = tag switch
                        {
                            "ExtraLargeIcon" => ViewMode.ExtraLargeIcon,
                            "LargeIcon" => ViewMode.LargeIcon,
                            "MediumIcon" => ViewMode.MediumIcon,
                            "SmallIcon" => ViewMode.SmallIcon,
                            "Details" => ViewMode.Details,
                            _ => ViewMode.Details
                        };
                        
                        viewModel.CurrentViewMode = newViewMode;
                        // The returned Task is not awaited, so the menu update and the save run
                        // while thumbnails are still regenerating; errors are logged inside
                        // ApplyViewMode.
                        ApplyViewMode(newViewMode);
                        UpdateViewModeMenuState();
                        
                        // 設定を保存
                        SaveViewModeSetting(newViewMode);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error changing view mode: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Each menu item is checked only when it matches the view model's current mode.
        /// </summary>
        private void UpdateViewModeMenuState()
        {
            if (DataContext is not MainViewModel viewModel) return;
            
            ExtraLargeIconMenuItem.IsChecked = viewModel.CurrentViewMode == ViewMode.ExtraLargeIcon;
            LargeIconMenuItem.IsChecked = viewModel.CurrentViewMode == ViewMode.LargeIcon;
            MediumIconMenuItem.IsChecked = viewModel.CurrentViewMode == ViewMode.MediumIcon;
            SmallIconMenuItem.IsChecked = viewModel.CurrentViewMode == ViewMode.SmallIcon;
            DetailViewMenuItem.IsChecked = viewModel.CurrentViewMode == ViewMode.Details;
        }

        /// <summary>アイコンサイズ設定を設定ファイルに保存</summary>
        private void SaveIconSizeSetting(IconSize iconSize)
        {
            // The lambda captures this iconSize value, and only the IconSize node is rewritten,
            // through SaveSingleNodeSetting.
            _settingsScheduler.Schedule("IconSize", () => SaveSingleNodeSetting("IconSize", iconSize.ToString()));
        }

        /// <summary>表示モード設定を設定ファイルに保存</summary>
        private void SaveViewModeSetting(ViewMode viewMode)
        {
            // Same pattern as SaveIconSizeSetting, keyed "ViewMode".
            _settingsScheduler.Schedule("ViewMode", () => SaveSingleNodeSetting("ViewMode", viewMode.ToString()));
        }

        /// <summary>XMLファイルに単一ノード値を保存する共通ヘルパー</summary>
        private void SaveSingleNodeSetting(string nodeName, string value)
        {
            try
            {
                if (string.IsNullOrEmpty(settingFile)) return;

                // Unlike SaveSettings, this edits the existing document, so all other sections in
                // the file are kept.
                XmlDocument xmldoc = LoadOrCreateSettingsDocument();
                XmlElement? root = xmldoc.DocumentElement;
                if (root == null) return;

                // Finds the first child of the root with this name, or appends a new one. Example:
                // "ViewMode" with "SmallIcon" produces <ViewMode>SmallIcon</ViewMode>.
                XmlNode? node = root.SelectSingleNode(nodeName);
                if (node == null)
                {
                    node = xmldoc.CreateElement(nodeName);
                    root.AppendChild(node);
                }
                node.InnerText = value;
                xmldoc.Save(settingFile);
            }
            catch (Exception ex)
            {
                // Failures are only logged; the in-memory setting has already been applied.
                AppLogger.Warn($"Error saving setting {nodeName}: {ex.Message}", ex);
            }
        }

        /// <summary>表示モードを適用する</summary>
        private async Task ApplyViewMode(ViewMode viewMode)
        {
            try
            {
                if (viewMode == ViewMode.Details)
                {
                    // Detail viewに切り替え
                    if (DataContext is MainViewModel viewModel)
                    {
                        // Details mode uses the view model's DetailView. Clearing ItemTemplate
                        // stops the icon template from applying, and a StackPanel lays the rows
                        // out vertically.
                        FileListView.View = viewModel.DetailView;
                        FileListView.ItemTemplate = null;
                        FileListView.ItemsPanel = CreateDefaultStackPanelTemplate();
                    }
                    // Horizontal scrolling is enabled because detail columns can be wider than the
                    // list.
                    ScrollViewer.SetHorizontalScrollBarVisibility(FileListView, ScrollBarVisibility.Auto);
                }
                else
                {
                    // アイコン表示モードに切り替え
                    // 横スクロールバーを無効にする（アイコン表示では不要）
                    ScrollViewer.SetHorizontalScrollBarVisibility(FileListView, ScrollBarVisibility.Disabled);
                    
                    // Disabling the horizontal scroll bar makes the wrap panel wrap at the visible
                    // width rather than grow sideways.
                    DataTemplate iconTemplate = CreateIconViewTemplate(viewMode);
                    
                    // View is cleared so that ItemTemplate is used for the items.
                    FileListView.View = null;
                    FileListView.ItemTemplate = iconTemplate;
                    FileListView.ItemsPanel = CreateWrapPanelTemplate();
                    
                    // アイコン表示モードのときは、必ずサムネイルを再生成
                    int thumbnailSize = viewMode switch
                    {
                        ViewMode.ExtraLargeIcon => 256,
                        ViewMode.LargeIcon => 96,
                        ViewMode.MediumIcon => 48,
                        ViewMode.SmallIcon => 32,
                        _ => 48
                    };
                    // The size follows the mode; for example LargeIcon uses 96 px and SmallIcon 32
                    // px, and the fallback of 48 px applies to any other value.
                    await RegenerateThumbnails(thumbnailSize);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error applying view mode: {ex.Message}", ex);
            }
        }

        /// <summary>すべてのファイルのサムネイルを再生成する（アイコン表示の場合は必須、Details表示の場合はオプション）</summary>
        private async Task RegenerateThumbnails(int thumbnailSize)
        {
            // Nothing is done without a MainViewModel or a file list.
            if (DataContext is not MainViewModel viewModel || viewModel.FileItems == null) return;

            // Concurrency-aware thumbnail regeneration: limit concurrent file I/O to avoid thrashing
            var items = viewModel.FileItems.ToList();
            // At most four items load at once. The items list is a snapshot, so changes to
            // FileItems during regeneration do not affect the loop.
            var semaphore = new SemaphoreSlim(4); // limit to 4 concurrent file operations
            try
            {
                // Every item's task is created immediately by ToList and then waits on the
                // semaphore; WhenAll completes when all items finish.
                await Task.WhenAll(items.Select(async item =>
                {
                    await semaphore.WaitAsync();
                    try
                    {
                        // Folders get a large system icon instead of a thumbnail.
                        if (item.IsDirectory)
                        {
                            // フォルダの場合はSystemIconHelperで大きなアイコンを取得
                            ImageSource? largeIcon = await Task.Run(() =>
                            {
                                // Icon and thumbnail loading run on the thread pool, keeping file
                                // I/O off the UI thread.
                                return SystemIconHelper.GetDirectoryIconLarge(item.FullPath);
                            });
                            
                            if (largeIcon != null)
                            {
                                // Assignment is marshalled to the UI thread because the item's
                                // properties feed the bound list.
                                await Dispatcher.InvokeAsync(() =>
                                {
                                    item.Icon = largeIcon;
                                });
                            }
                        }
                        else
                        {
                            // ファイルの場合はサムネイルを再生成
                            BitmapSource? thumbnail = await Task.Run(() =>
                            {
                                // A null result counts as a failed thumbnail and falls back to the
                                // file's large system icon.
                                return GenerateThumbnail(item.FullPath, thumbnailSize);
                            });
                            
                            if (thumbnail != null)
                            {
                                await Dispatcher.InvokeAsync(() =>
                                {
                                    item.Thumbnail = thumbnail;
                                });
                            }
                            else
                            {
                                // サムネイル生成に失敗したら、SystemIconHelperで大きなアイコンを取得
                                ImageSource? largeIcon = await Task.Run(() =>
                                {
                                    // Fallback for files with no thumbnail, for example non-image
                                    // files.
                                    return SystemIconHelper.GetFileIconLarge(item.FullPath);
                                });
                                
                                if (largeIcon != null)
                                {
                                    await Dispatcher.InvokeAsync(() =>
                                    {
                                        item.Icon = largeIcon;
                                    });
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Releasing in finally means an item that throws still frees its slot for
                        // the rest.
                        semaphore.Release();
                    }
                }).ToList());
            }
            finally
            {
                // The semaphore is disposed only after WhenAll returns, by which point every task
                // has released it.
                semaphore.Dispose();
            }
        }

        #endregion
    }
}
