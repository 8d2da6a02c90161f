/*
 * Backs the main explorer window: it builds the folder tree roots (quick access, drives and
 * network drives), fills FileItems for a chosen folder, and then loads icons and GPS flags in the
 * background while reporting weighted progress through events. LoadFiles is the central path: it
 * reads the directory off the UI thread, turns the entries into FileItem objects sorted by
 * CurrentSortColumn and SortAscending, adds them to FileItems in batches through the dispatcher,
 * and then starts icon and GPS work that shares one cancellation token per load. Starting another
 * load cancels the previous token, so older background work stops adding items and reporting. The
 * same sort settings drive header-click sorting, binary-search insertion of single new items and
 * the arrow marks in the GridView headers. The GridView itself is rebuilt lazily whenever a column
 * flag, the icon size or the language changes.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.Timers;

namespace MapPhotoExplorer
{
    /// <summary>
    /// Implements INotifyPropertyChanged so WPF bindings pick up setter changes, and IDisposable so
    /// the owner can cancel the current load's background work through Dispose.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Cached GridView handed out by DetailView; null means it must be built again on the next
        /// read, which is how RecreateDetailView applies new columns, a new icon size or new header
        /// language.
        /// </summary>
        private GridView? _detailView;
        /// <summary>
        /// Only compared against ViewMode.Details inside CurrentIconSize; otherwise it is just
        /// stored and notified.
        /// </summary>
        private ViewMode _viewMode;
        
        // 画像情報表示設定
        private bool _showImageWidth;
        /// <summary>
        /// These column flags, together with _showImageWidth above, are read only when
        /// CreateDetailView runs, and each matching Show property rebuilds the view so a changed
        /// flag takes effect. All start false, so a new view shows only the fixed columns.
        /// </summary>
        private bool _showImageHeight;
        private bool _showHorizontalResolution;
        private bool _showVerticalResolution;
        private bool _showPhotoTakenDate;
        private bool _showLatitude;
        private bool _showLongitude;
        private bool _showAddress;
        private bool _showTitle;
        private bool _showPhotoDirection;
        /// <summary>
        /// Upper bound on PathHistory entries; AddToPathHistory removes entries from the end once a
        /// new one pushes the count past it.
        /// </summary>
        private const int MaxHistoryCount = 30;
        
        /// <summary>
        /// Tree roots: the constructor fills it with the quick access node, added only when it has
        /// at least one existing folder, followed by the PC node.
        /// </summary>
        public ObservableCollection<FileSystemItem> RootItems { get; set; }
        /// <summary>
        /// Rows of the current folder; LoadFiles clears and refills it, and the sort and add/remove
        /// helpers keep folders ahead of files within it.
        /// </summary>
        public ObservableCollection<FileItem> FileItems { get; set; }
        /// <summary>
        /// Most recent path first, no case-insensitive duplicates, at most MaxHistoryCount entries.
        /// </summary>
        public ObservableCollection<string> PathHistory { get; set; } = new ObservableCollection<string>();
        
        /// <summary>
        /// Source for the current load; LoadFiles cancels and replaces it, and the display loop,
        /// icon loading and GPS checks of that load each watch its token.
        /// </summary>
        private CancellationTokenSource? _gpsLoadingCancellation;
        /// <summary>
        /// Overall percentage last sent to listeners; ReportProgress only ever raises it, and
        /// LoadFiles puts it back to 0 at the start of each load. Reads and writes go through
        /// _progressLock.
        /// </summary>
        private double _overallProgress = 0;
        private readonly object _progressLock = new object();
        /// <summary>
        /// Set once the GPS phase has finished; while it is true ReportProgress drops every call,
        /// until the next LoadFiles resets it.
        /// </summary>
        private bool _isLoadingCompleted = false;
        /// <summary>
        /// Marks the path whose listing and display phases are running, so a repeated LoadFiles for
        /// the same path, compared case-insensitively, is ignored; guarded by _loadingPathLock.
        /// </summary>
        private string? _currentLoadingPath; // 現在ロード中のパス
        private readonly object _loadingPathLock = new object(); // 競合防止用のロック
        
        /// <summary>
        /// Built on first read and whenever a rebuild cleared the cache; bindings that re-read it
        /// after the DetailView notification get the new instance.
        /// </summary>
        public GridView DetailView
        {
            get
            {
                if (_detailView == null)
                    _detailView = CreateDetailView();
                return _detailView;
            }
        }
        
        private IconSize _iconSize = IconSize.Medium;
        /// <summary>
        /// The name cell template fixes its icon pixel size when it is created, so a different size
        /// needs a rebuilt view; the rebuild happens here only while the view mode is Details.
        /// </summary>
        public IconSize CurrentIconSize
        {
            get => _iconSize;
            set
            {
                if (_iconSize != value)
                {
                    _iconSize = value;
                    OnPropertyChanged(nameof(CurrentIconSize));
                    
                    // 詳細表示モードの場合のみDetailViewを再生成
                    if (_viewMode == ViewMode.Details)
                    {
                        RecreateDetailView();
                    }
                }
            }
        }
        
        /// <summary>
        /// Setting the same mode again raises no notification.
        /// </summary>
        public ViewMode CurrentViewMode
        {
            get => _viewMode;
            set
            {
                if (_viewMode != value)
                {
                    _viewMode = value;
                    OnPropertyChanged(nameof(CurrentViewMode));
                }
            }
        }

        // 画像情報表示プロパティ
        public bool ShowImageWidth
        {
            // Each Show property below follows the same pattern: on a real change it stores the
            // flag, notifies, and calls RecreateDetailView so the next DetailView read builds
            // columns that include or omit this one.
            get => _showImageWidth;
            set
            {
                if (_showImageWidth != value)
                {
                    _showImageWidth = value;
                    OnPropertyChanged(nameof(ShowImageWidth));
                    RecreateDetailView();
                }
            }
        }
        
        public bool ShowImageHeight
        {
            get => _showImageHeight;
            set
            {
                if (_showImageHeight != value)
                {
                    _showImageHeight = value;
                    OnPropertyChanged(nameof(ShowImageHeight));
                    RecreateDetailView();
                }
            }
        }
        
        public bool ShowHorizontalResolution
        {
            get => _showHorizontalResolution;
            set
            {
                if (_showHorizontalResolution != value)
                {
                    _showHorizontalResolution = value;
                    OnPropertyChanged(nameof(ShowHorizontalResolution));
                    RecreateDetailView();
                }
            }
        }
        
        public bool ShowVerticalResolution
        {
            get => _showVerticalResolution;
            set
            {
                if (_showVerticalResolution != value)
                {
                    _showVerticalResolution = value;
                    OnPropertyChanged(nameof(ShowVerticalResolution));
                    RecreateDetailView();
                }
            }
        }
        
        public bool ShowPhotoTakenDate
        {
            get => _showPhotoTakenDate;
            set
            {
                if (_showPhotoTakenDate != value)
                {
                    _showPhotoTakenDate = value;
                    OnPropertyChanged(nameof(ShowPhotoTakenDate));
                    RecreateDetailView();
                }
            }
        }
        
        public bool ShowLatitude
        {
            get => _showLatitude;
            set
            {
                if (_showLatitude != value)
                {
                    _showLatitude = value;
                    OnPropertyChanged(nameof(ShowLatitude));
                    RecreateDetailView();
                }
            }
        }
        
        public bool ShowLongitude
        {
            get => _showLongitude;
            set
            {
                if (_showLongitude != value)
                {
                    _showLongitude = value;
                    OnPropertyChanged(nameof(ShowLongitude));
                    RecreateDetailView();
                }
            }
        }
        
        public bool ShowAddress
        {
            get => _showAddress;
            set
            {
                if (_showAddress != value)
                {
                    _showAddress = value;
                    OnPropertyChanged(nameof(ShowAddress));
                    RecreateDetailView();
                }
            }
        }
        
        public bool ShowTitle
        {
            get => _showTitle;
            set
            {
                if (_showTitle != value)
                {
                    _showTitle = value;
                    OnPropertyChanged(nameof(ShowTitle));
                    RecreateDetailView();
                }
            }
        }
        
        public bool ShowPhotoDirection
        {
            get => _showPhotoDirection;
            set
            {
                if (_showPhotoDirection != value)
                {
                    _showPhotoDirection = value;
                    OnPropertyChanged(nameof(ShowPhotoDirection));
                    RecreateDetailView();
                }
            }
        }

        // ローカライズ文字列プロパティ
        public string AddressLabel => LocalizationHelper.UI.Address;
        /// <summary>
        /// These texts are evaluated on every read, so RefreshAllUIStrings only needs to raise
        /// PropertyChanged for a binding to show the new language.
        /// </summary>
        public string RefreshMenuText => LocalizationHelper.UI.Refresh;
        public string SettingsMenuText => LocalizationHelper.UI.Settings;
        public string ApiKeySettingMenuText => LocalizationHelper.UI.GoogleSettings;
        public string AboutMenuText => LocalizationHelper.UI.About;
        public string LanguageMenuText => LocalizationHelper.UI.Language;
        public string SendToMenuText => LocalizationHelper.UI.RegisterSendTo;
        public string DetailInfoText => LocalizationHelper.UI.DetailInfo;
        public string ExifInfoText => LocalizationHelper.UI.ExifInfo;
        public string MarkerButtonText => LocalizationHelper.UI.Marker;
        public string MarkerTooltipText => LocalizationHelper.UI.Marker;
        public string DisplayButtonText => LocalizationHelper.UI.Display;
        public string DisplayTooltipText => LocalizationHelper.UI.Display;
        public string SplitViewButtonText => LocalizationHelper.UI.SplitView;
        public string SplitViewTooltipText => LocalizationHelper.UI.SplitView;
        public string PinMenuText => LocalizationHelper.UI.Pin;
        public string DirectionMenuText => LocalizationHelper.UI.DirectionToMarker;
        public string FileNamesMenuText => LocalizationHelper.UI.FileNames;
        public string ThumbnailMenuText => LocalizationHelper.UI.ThumbnailImage;
        public string LargeIconsMenuText => LocalizationHelper.UI.LargeIcons;
        public string MediumIconsMenuText => LocalizationHelper.UI.MediumIcons;
        public string SmallIconsMenuText => LocalizationHelper.UI.SmallIcons;
        public string TinyIconsMenuText => LocalizationHelper.UI.TinyIcons;
        public string ListMenuText => LocalizationHelper.UI.List;
        public string VerticalSplitMenuText => LocalizationHelper.UI.VerticalSplit;
        public string HorizontalSplitMenuText => LocalizationHelper.UI.HorizontalSplit;
        public string SingleViewMenuText => LocalizationHelper.UI.SingleView;
        public string OsmStandardMenuText => LocalizationHelper.UI.OsmStandard;
        public string OsmHumanitarianMenuText => LocalizationHelper.UI.OsmHumanitarian;
        public string OsmTransportMenuText => LocalizationHelper.UI.OsmTransport;
        public string OsmCycleMenuText => LocalizationHelper.UI.OsmCycle;
        public string GoogleMapRoadmapMenuText => LocalizationHelper.UI.GoogleMapRoadmap;
        public string GoogleMapTerrainMenuText => LocalizationHelper.UI.GoogleMapTerrain;
        public string GoogleMapSatelliteMenuText => LocalizationHelper.UI.GoogleMapSatellite;
        public string GoogleMapHybridMenuText => LocalizationHelper.UI.GoogleMapHybrid;
        /// <summary>
        /// Some texts hand a Japanese and an English pair to LocalizationHelper.JpEn on each read
        /// instead of reading LocalizationHelper.UI.
        /// </summary>
        public string OpenMenuText => LocalizationHelper.JpEn("開く", "Open");
        public string CopyMenuText => LocalizationHelper.UI.Copy;
        public string CutMenuText => LocalizationHelper.UI.Cut;
        public string PasteMenuText => LocalizationHelper.UI.Paste;
        public string DeleteMenuText => LocalizationHelper.UI.Delete;
        public string RenameMenuText => LocalizationHelper.UI.Rename;
        public string EditGpsInfoMenuText => LocalizationHelper.UI.EditGpsInfo;
        public string RemoveGpsInfoMenuText => LocalizationHelper.UI.RemoveGpsInfo;
        public string OpenInGoogleMapsMenuText => LocalizationHelper.JpEn("Googleマップで開く", "Open in Google Maps");
        public string PropertiesMenuText => LocalizationHelper.UI.Properties;
        public string HeaderDisplayMenuText => LocalizationHelper.JpEn("ヘッダ表示", "Column Display");
        public string ImageWidthMenuText => LocalizationHelper.JpEn("画像の幅", "Image Width");
        public string ImageHeightMenuText => LocalizationHelper.JpEn("画像の高さ", "Image Height");
        public string HorizontalResolutionMenuText => LocalizationHelper.JpEn("水平解像度(dpi)", "H Resolution(dpi)");
        public string VerticalResolutionMenuText => LocalizationHelper.JpEn("垂直解像度(dpi)", "V Resolution(dpi)");
        public string PhotoTakenDateMenuText => LocalizationHelper.JpEn("撮影日時", "Date Taken");
        public string LatitudeMenuText => LocalizationHelper.JpEn("緯度", "Latitude");
        public string LongitudeMenuText => LocalizationHelper.JpEn("経度", "Longitude");
        public string AddressMenuText => LocalizationHelper.JpEn("住所", "Address");
        public string TitleMenuText => LocalizationHelper.JpEn("タイトル", "Title");
        public string PhotoDirectionMenuText => LocalizationHelper.JpEn("撮影方向", "Photo Direction");
        public string CsvExportMenuText => LocalizationHelper.JpEn("CSV出力", "Export to CSV");
        public string CsvExportSelectedMenuText => LocalizationHelper.JpEn("選択ファイルを出力", "Export Selected");
        public string CsvExportAllMenuText => LocalizationHelper.JpEn("全ファイルを出力", "Export All");
        
        // 現在のパスプロパティ
        private string _currentPath = string.Empty;
        /// <summary>
        /// The setter notifies only on a change; LoadFiles writes the field directly and raises the
        /// notification itself.
        /// </summary>
        public string CurrentPath
        {
            get { return _currentPath; }
            set
            {
                if (_currentPath != value)
                {
                    _currentPath = value;
                    OnPropertyChanged(nameof(CurrentPath));
                }
            }
        }
        
        // ソート状態プロパティ
        private string _currentSortColumn = "Name";
        /// <summary>
        /// Holds one of Name, Modified, Type or Size as produced by GetSortKeyFromColumnName; the
        /// setter notifies even when the value is unchanged.
        /// </summary>
        public string CurrentSortColumn 
        { 
            get => _currentSortColumn; 
            set 
            { 
                _currentSortColumn = value; 
                OnPropertyChanged(nameof(CurrentSortColumn)); 
            } 
        }
        
        private bool _sortAscending = true;
        /// <summary>
        /// True for ascending; like CurrentSortColumn it notifies on every set, and SortItemsCore
        /// and CompareForSort both read it.
        /// </summary>
        public bool SortAscending 
        { 
            get => _sortAscending; 
            set 
            { 
                _sortAscending = value; 
                OnPropertyChanged(nameof(SortAscending)); 
            } 
        }
        
        /// <summary>
        /// The collections are created before LoadRootItems, which adds to RootItems; FileItems
        /// stays empty until LoadFiles runs.
        /// </summary>
        public MainViewModel()
        {
            RootItems = new ObservableCollection<FileSystemItem>();
            FileItems = new ObservableCollection<FileItem>();
            LoadRootItems();
        }
        
        /// <summary>
        /// ツリーのルート（クイックアクセスとPC）を読み込む
        /// </summary>
        private void LoadRootItems()
        {
            // Quick access is loaded first so it sits above PC in RootItems. The PC node uses the
            // text "PC" as its FullPath to mark it, which ExpandTreeToPathAsync and
            // UpdateItemLocalization look for; an error before it is added is logged and leaves
            // RootItems without it.
            try
            {
                LoadQuickAccessItems();
                
                System.Windows.Media.ImageSource pcIcon = SystemIconHelper.GetPCIcon();
                var pcItem = new FileSystemItem
                {
                    Name = LocalizationHelper.UI.PC,
                    FullPath = "PC",
                    IsDirectory = true,
                    Icon = pcIcon,
                    IsExpanded = true
                };
                
                // Drives are attached to the node's Children before it joins RootItems.
                LoadDrivesForPC(pcItem);
                RootItems.Add(pcItem);
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error loading root items: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// クイックアクセスのフォルダを読み込む
        /// </summary>
        private void LoadQuickAccessItems()
        {
            try
            {
                // FullPath is empty here, so the tree later finds this node by its localized Name
                // rather than by path.
                var quickAccessRoot = new FileSystemItem
                {
                    Name = LocalizationHelper.UI.QuickAccess,
                    FullPath = "",
                    IsDirectory = true,
                    Icon = SystemIconHelper.GetQuickAccessIcon(),
                    IsExpanded = true
                };
                
                var children = new ObservableCollection<FileSystemItem>();
                var quickAccessItems = QuickAccessHelper.GetQuickAccessItems();
                
                // 取得できなかった場合は既定のフォルダを使用
                if (!quickAccessItems.Any())
                {
                    // Falls back to the helper's default list when the quick access list comes
                    // back empty.
                    quickAccessItems = QuickAccessHelper.GetDefaultQuickAccessItems();
                }
                
                foreach (var quickAccessItem in quickAccessItems)
                {
                    // Entries whose folder does not exist right now are dropped.
                    if (Directory.Exists(quickAccessItem.Path))
                    {
                        // The display name goes through GetLocalizedFolderName, so a path equal to
                        // a special folder such as the user's Pictures folder shows its localized
                        // name; IsQuickAccessItem marks these nodes.
                        children.Add(new FileSystemItem
                        {
                            Name = GetLocalizedFolderName(quickAccessItem.Name, quickAccessItem.Path),
                            FullPath = quickAccessItem.Path,
                            IsDirectory = true,
                            Icon = quickAccessItem.Icon,
                            IsQuickAccessItem = true
                        });
                    }
                }
                
                // With no existing folder the root is never added, so RootItems then starts with
                // PC.
                if (children.Any())
                {
                    quickAccessRoot.SetChildrenDirect(children);
                    RootItems.Add(quickAccessRoot);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error loading quick access items: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// 区切り線を追加
        /// </summary>
        private void AddSeparator()
        {
            // Appends a non-directory item with the separator text, an empty path and no icon to
            // the end of RootItems.
            var separator = new FileSystemItem
            {
                Name = LocalizationHelper.Separator,
                FullPath = "",
                IsDirectory = false,
                Icon = null
            };
            RootItems.Add(separator);
        }
        
        /// <summary>
        /// PC配下にドライブとネットワークドライブを読み込む
        /// </summary>
        private void LoadDrivesForPC(FileSystemItem pcItem)
        {
            try
            {
                // Only drives that report ready and are not network drives are listed here;
                // network drives come from NetworkDriveHelper below so that mappings which are not
                // connected appear too. A drive that throws while being added is logged and
                // skipped, and the others still load.
                foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType != DriveType.Network))
                {
                    try
                    {
                        pcItem.Children.Add(new FileSystemItem
                        {
                            Name = GetDriveDisplayName(drive),
                            FullPath = drive.RootDirectory.FullName,
                            IsDirectory = true,
                            Icon = SystemIconHelper.GetDriveIcon(drive.Name)
                        });
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Warn($"Error processing drive {drive.Name}: {ex.Message}", ex);
                    }
                }
                
                // ネットワークドライブ（未接続のものも含む）
                foreach (var networkDrive in NetworkDriveHelper.GetAllNetworkDrives())
                {
                    try
                    {
                        // A disconnected drive gets an empty FullPath, so it is never matched by
                        // path prefix when the tree is expanded, and it is flagged with
                        // IsQuickAccessItem.
                        pcItem.Children.Add(new FileSystemItem
                        {
                            Name = networkDrive.DisplayName,
                            FullPath = networkDrive.IsConnected ? networkDrive.DriveLetter + "\\" : "",
                            IsDirectory = true,
                            Icon = SystemIconHelper.GetDriveIcon(networkDrive.DriveLetter + "\\"),
                            IsQuickAccessItem = !networkDrive.IsConnected
                        });
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Warn($"Error processing network drive {networkDrive.DriveLetter}: {ex.Message}", ex);
                    }
                }
                
                // ドライブが1つも取得できなかった場合はCドライブを追加
                if (!pcItem.Children.Any())
                {
                    // Used when no drive at all was added: a C: entry named with the local disk
                    // text, e.g. the local disk text followed by " (C:)", added without checking
                    // that the drive exists.
                    pcItem.Children.Add(new FileSystemItem
                    {
                        Name = GetLocalizedDriveName("C:", DriveType.Fixed, ""),
                        FullPath = "C:\\",
                        IsDirectory = true,
                        Icon = SystemIconHelper.GetDriveIcon("C:\\")
                    });
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error loading drives: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// 詳細表示用のGridViewを作成
        /// </summary>
        private GridView CreateDetailView()
        {
            // Columns are built in a fixed order: marker number, name with icon, modified, type,
            // size, then each enabled optional column. Headers are plain localized text; sort
            // arrows are added later by UpdateHeaderDisplays on the view this returns.
            var gridView = new GridView();
            
            // One shared header style left-aligns every column header.
            var headerStyle = new Style(typeof(GridViewColumnHeader));
            headerStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
            
            // Local helper that appends the column and returns it; a null binding path leaves
            // DisplayMemberBinding null so a CellTemplate can be set instead, as for the name
            // column.
            GridViewColumn AddColumn(string header, double width, string? bindingPath)
            {
                var column = new GridViewColumn
                {
                    Header = header,
                    Width = width,
                    DisplayMemberBinding = bindingPath != null ? new Binding(bindingPath) : null,
                    HeaderContainerStyle = headerStyle
                };
                gridView.Columns.Add(column);
                return column;
            }
            
            // マーカー番号列
            AddColumn("", 30, "MarkerNumber");
            
            // 名前列（アイコン付き）
            var nameColumn = AddColumn(LocalizationHelper.UI.Name, 250, null);
            // The name column shows icon and text through a template instead of a single bound
            // value.
            nameColumn.CellTemplate = CreateNameCellTemplate();
            
            // These headers use the same LocalizationHelper.UI texts that GetSortKeyFromColumnName
            // compares against, which is how a click on one of these four columns maps to a sort
            // key.
            AddColumn(LocalizationHelper.UI.DateModified, 130, "LocalizedModifiedString");
            AddColumn(LocalizationHelper.UI.Type, 120, "LocalizedType");
            AddColumn(LocalizationHelper.UI.Size, 80, "Size");
            
            // 画像情報列（設定に応じて表示）
            if (_showPhotoTakenDate)
                AddColumn(LocalizationHelper.JpEn("撮影日時", "Date Taken"), 140, "PhotoTakenDateDisplay");
            // Optional columns are appended in this code order whatever order the menu lists them
            // in: date taken, latitude, longitude, address, title, direction, then image width,
            // height and the two resolutions.
            if (_showLatitude)
                AddColumn(LocalizationHelper.JpEn("緯度", "Latitude"), 120, "LatitudeDisplay");
            if (_showLongitude)
                AddColumn(LocalizationHelper.JpEn("経度", "Longitude"), 120, "LongitudeDisplay");
            if (_showAddress)
                AddColumn(LocalizationHelper.JpEn("住所", "Address"), 200, "AddressDisplay");
            if (_showTitle)
                AddColumn(LocalizationHelper.JpEn("タイトル", "Title"), 150, "TitleDisplay");
            if (_showPhotoDirection)
                AddColumn(LocalizationHelper.JpEn("撮影方向", "Photo Direction"), 80, "PhotoDirectionDisplay");
            if (_showImageWidth)
                AddColumn(LocalizationHelper.JpEn("画像の幅", "Image Width"), 80, "ImageWidthDisplay");
            if (_showImageHeight)
                AddColumn(LocalizationHelper.JpEn("画像の高さ", "Image Height"), 80, "ImageHeightDisplay");
            if (_showHorizontalResolution)
                AddColumn(LocalizationHelper.JpEn("水平解像度(dpi)", "H Resolution(dpi)"), 100, "ImageHResolutionDisplay");
            if (_showVerticalResolution)
                AddColumn(LocalizationHelper.JpEn("垂直解像度(dpi)", "V Resolution(dpi)"), 100, "ImageVResolutionDisplay");
            
            return gridView;
        }
        
        /// <summary>
        /// 列ヘッダクリック時のソート処理
        /// </summary>
        public void HandleHeaderClick(string columnName)
        {
            // Clicking the current sort column flips the direction; clicking another column starts
            // it ascending. Example: sorted by Name ascending, a click on Size gives Size
            // ascending and a second click Size descending. The list is then re-sorted and the
            // headers get the mark for the new state.
            var sortKey = GetSortKeyFromColumnName(columnName);
            
            // 同じ列なら昇順/降順を切り替え
            if (CurrentSortColumn == sortKey)
            {
                SortAscending = !SortAscending;
            }
            else
            {
                CurrentSortColumn = sortKey;
                SortAscending = true;
            }
            
            SortFileItems(CurrentSortColumn, SortAscending);
            // Runs after sorting so the marks reflect the settings SortFileItems stored.
            UpdateHeaderDisplays();
        }
        
        /// <summary>
        /// 列ヘッダ名からソートキーを取得
        /// </summary>
        private string GetSortKeyFromColumnName(string columnName)
        {
            // Compares first with the current language's header texts, then with the Japanese
            // literals, which still match Japanese headers whatever the current language; any
            // other text, including the optional column headers and the empty marker header, falls
            // back to Name.
            if (columnName == LocalizationHelper.UI.Name)
                return "Name";
            if (columnName == LocalizationHelper.UI.DateModified)
                return "Modified";
            if (columnName == LocalizationHelper.UI.Type)
                return "Type";
            if (columnName == LocalizationHelper.UI.Size)
                return "Size";
            
            return columnName switch
            {
                "名前" => "Name",
                "更新日時" => "Modified",
                "種類" => "Type",
                "サイズ" => "Size",
                _ => "Name"
            };
        }
        
        /// <summary>
        /// 列ヘッダにソート方向の記号を表示
        /// </summary>
        private void UpdateHeaderDisplays()
        {
            // Nothing is updated when the view has not been built yet; a newly built view starts
            // with headers carrying no marks.
            if (_detailView == null)
                return;
            
            foreach (var column in _detailView.Columns)
            {
                // Non-string headers are left alone. Each string header is stripped of any mark
                // and compared by its sort key, so the mark of an earlier sort column is removed
                // in the same pass.
                if (column.Header is string headerText)
                {
                    var cleanText = CleanHeaderText(headerText);
                    if (GetSortKeyFromColumnName(cleanText) == CurrentSortColumn)
                    {
                        // Example: sorted by Modified descending, the modified header becomes its
                        // text followed by " ▼".
                        column.Header = cleanText + " " + (SortAscending ? "▲" : "▼");
                    }
                    else
                    {
                        column.Header = cleanText;
                    }
                }
            }
        }
        
        /// <summary>
        /// ヘッダ文字列からソート記号を除去
        /// </summary>
        private string CleanHeaderText(string headerText)
        {
            if (string.IsNullOrEmpty(headerText))
                return headerText;
            
            // Example: "Name ▲" loses the triangle, then trailing space is trimmed, giving "Name".
            // Null or empty input is returned unchanged.
            return headerText.Replace("▲", "").Replace("▼", "").Replace("  ", " ").Trim();
        }
        
        /// <summary>
        /// サムネイル表示用のセルテンプレートを作成
        /// </summary>
        private DataTemplate CreateThumbnailCellTemplate()
        {
            // Builds a 16 by 16 image bound to Thumbnail, scaled uniformly and centered in the
            // cell.
            var template = new DataTemplate();
            var imageFactory = new FrameworkElementFactory(typeof(System.Windows.Controls.Image));
            imageFactory.SetBinding(System.Windows.Controls.Image.SourceProperty, new Binding("Thumbnail"));
            imageFactory.SetValue(FrameworkElement.WidthProperty, 16.0);
            imageFactory.SetValue(FrameworkElement.HeightProperty, 16.0);
            imageFactory.SetValue(System.Windows.Controls.Image.StretchProperty, Stretch.Uniform);
            imageFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            imageFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            template.VisualTree = imageFactory;
            return template;
        }
        
        /// <summary>
        /// DetailViewを破棄して再生成を通知
        /// </summary>
        private void RecreateDetailView()
        {
            // Drops the cache and notifies DetailView, so bindings read the getter again and
            // receive a newly built GridView with the current flags, icon size and language.
            _detailView = null;
            OnPropertyChanged(nameof(DetailView));
        }
        
        /// <summary>
        /// 名前列（アイコン＋名前）のセルテンプレートを作成
        /// </summary>
        private DataTemplate CreateNameCellTemplate()
        {
            // The icon pixel size is fixed into the template when it is built: Small 12, Medium
            // 16, Large 24, and any other IconSize 16.
            var template = new DataTemplate();
            var panelFactory = new FrameworkElementFactory(typeof(StackPanel));
            panelFactory.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            
            // アイコンサイズに応じてアイコンの表示サイズを決定
            double iconPixelSize = _iconSize switch
            {
                IconSize.Small => 12.0,
                IconSize.Medium => 16.0,
                IconSize.Large => 24.0,
                _ => 16.0
            };
            
            var iconFactory = new FrameworkElementFactory(typeof(System.Windows.Controls.Image));
            iconFactory.SetBinding(System.Windows.Controls.Image.SourceProperty, new Binding("Icon"));
            iconFactory.SetValue(FrameworkElement.WidthProperty, iconPixelSize);
            iconFactory.SetValue(FrameworkElement.HeightProperty, iconPixelSize);
            // A 4-pixel right margin separates the icon from the name.
            iconFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 4, 0));
            iconFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            
            var textFactory = new FrameworkElementFactory(typeof(TextBlock));
            // The text shows LocalizedName, and its opacity comes from the item's TextOpacity.
            textFactory.SetBinding(TextBlock.TextProperty, new Binding("LocalizedName"));
            textFactory.SetBinding(UIElement.OpacityProperty, new Binding("TextOpacity"));
            textFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            
            panelFactory.AppendChild(iconFactory);
            panelFactory.AppendChild(textFactory);
            template.VisualTree = panelFactory;
            return template;
        }
        
        // 読み込み進捗・完了イベント
        public event EventHandler<GpsLoadingProgressEventArgs>? GpsLoadingProgress;
        /// <summary>
        /// GpsLoadingProgress carries the counts and percentages computed in ReportProgress;
        /// GpsLoadingCompleted is raised when a listing fails, when icon loading or GPS checking
        /// finishes, when there is no file to check, and when GPS checking is cancelled or fails.
        /// </summary>
        public event EventHandler? GpsLoadingCompleted;
        
        /// <summary>
        /// 安全な進捗報告を行うメソッド
        /// </summary>
        private void ReportProgress(ProgressStage stage, int current, int total, string description = "")
        {
            // 既に完了している場合は早期リターン
            lock (_progressLock)
            {
                // Once the GPS phase has marked completion, late reports from other tasks are
                // dropped so the bar stays finished.
                if (_isLoadingCompleted)
                    return;
            }
            
            // 段階ごとの開始位置を定義
            double stageMinProgress;
            // Each stage owns a slice of the bar: reading 0–10, preparing 10–15, displaying 15–20,
            // icons 20–40 and GPS 40–100; an unknown stage spans 0–100.
            switch (stage)
            {
                case ProgressStage.FileListReading:
                    stageMinProgress = 0;
                    break;
                case ProgressStage.FileListPreparing:
                    stageMinProgress = 10;
                    break;
                case ProgressStage.FileListDisplaying:
                    stageMinProgress = 15;
                    break;
                case ProgressStage.IconLoading:
                    stageMinProgress = 20;
                    break;
                case ProgressStage.GpsLoading:
                    stageMinProgress = 40;
                    break;
                default:
                    stageMinProgress = 0;
                    break;
            }
            
            // 段階の幅を計算
            double stageWidth;
            // The widths pair with the start positions above, so each stage ends exactly where the
            // next one begins.
            switch (stage)
            {
                case ProgressStage.FileListReading:
                    stageWidth = 10;
                    break;
                case ProgressStage.FileListPreparing:
                    stageWidth = 5;
                    break;
                case ProgressStage.FileListDisplaying:
                    stageWidth = 5;
                    break;
                case ProgressStage.IconLoading:
                    stageWidth = 20; // アイコン読み込み段階の幅を20%に固定
                    break;
                case ProgressStage.GpsLoading:
                    stageWidth = 60; // GPS読み込み段階の幅を60%に固定
                    break;
                default:
                    stageWidth = 100;
                    break;
            }
            
            // 段階内での進捗率（0-1）
            double stageProgress = total > 0 ? (double)current / total : 0;
            
            // 全体進捗は段階開始位置 + 段階幅 * 段階内進捗率
            double newOverallProgress = stageMinProgress + (stageWidth * stageProgress);
            
            // 100%を超えないように制限
            newOverallProgress = Math.Min(100, newOverallProgress);
            
            // 全体進捗の安全な更新（単調増加）
            lock (_progressLock)
            {
                // Example: GpsLoading with 30 of 120 gives 40 + 60 × 0.25 = 55; if another report
                // already raised the field to 60 it stays 60. A total of 0 gives the stage start,
                // and a count above its total, e.g. 130 of 120 in GPS, is capped at 100.
                if (newOverallProgress > _overallProgress)
                {
                    _overallProgress = newOverallProgress;
                }
            }
            
            // The detail percentage covers this stage alone, e.g. 30 of 120 gives 25, and unlike
            // the overall value it is not kept from going down.
            double detailProgress = total > 0 ? ((double)current / total) * 100 : 0;
            
            // UIスレッドでイベントを発火（非ブロッキング）
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                // The event is posted at Send priority without waiting, and it reads
                // _overallProgress when the delegate runs, so it carries the highest value reached
                // by then rather than this call's own figure.
                GpsLoadingProgress?.Invoke(this, new GpsLoadingProgressEventArgs(current, total, _overallProgress, detailProgress, stage, description));
            }, System.Windows.Threading.DispatcherPriority.Send);
        }
        
        /// <summary>
        /// Returns once the folder's items are in FileItems; icon and GPS work keep running in
        /// tasks started at the end. A null, empty or missing path returns at once without touching
        /// any state.
        /// </summary>
        public async Task LoadFiles(string path)
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                return;
            }
            
            // 【競合防止】同じパスが既にロード中なら何もしない
            lock (_loadingPathLock)
            {
                // A second call for the path that is already loading returns without doing
                // anything; a call for another path replaces the marker and goes on to cancel the
                // running load.
                if (string.Equals(_currentLoadingPath, path, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                
                // ロード開始前にパスを設定（ロック中に行うことで原子性を保証）
                _currentLoadingPath = path;
            }
            
            // カレントパス更新
            _currentPath = path;
            // The field is written directly and the notification raised regardless of whether the
            // text changed.
            OnPropertyChanged(nameof(CurrentPath));

            // パス履歴に追加
            AddToPathHistory(path);
            
            // 既存の処理が実行中の場合はキャンセル
            _gpsLoadingCancellation?.Cancel();
            // The old source is cancelled before it is disposed, so its tasks see the request
            // through the tokens they already copied.
            _gpsLoadingCancellation?.Dispose();
            
            // 新しいキャンセレーショントークンを作成
            _gpsLoadingCancellation = new CancellationTokenSource();
            // This run keeps its own token: the field already holds the next load's source, or
            // null after Dispose, by the time the background work below reads it.
            var cancellationToken = _gpsLoadingCancellation.Token;
            
            // 進捗状態をリセット
            lock (_progressLock)
            {
                // Reset under the lock so ReportProgress accepts reports again and the bar can
                // start from 0.
                _overallProgress = 0;
                _isLoadingCompleted = false;
            }
            
            // The list is emptied before the new folder is read, so the view stays empty while
            // reading runs.
            FileItems.Clear();
            
            // 進捗報告: ファイル一覧読み込み開始（0%）
            ReportProgress(ProgressStage.FileListReading, 0, 1, "ファイル一覧を読み込んでいます...");
            
            try
            {
                // フェーズ1: FileListReading - ファイルシステムアクセスをバックグラウンドで実行（キャンセル対応）
                var fileData = await Task.Run(() =>
                {
                    try
                    {
                        // Runs on the thread pool; the token passed to Task.Run only keeps the
                        // work from starting if cancellation came first.
                        var dirInfo = new DirectoryInfo(path);
                        
                        // システム属性のフォルダを除外して名前順に列挙
                        var directories = dirInfo.EnumerateDirectories()
                            .Where(d => {
                                try {
                                    // An entry whose attributes cannot be read is excluded;
                                    // folders with the system attribute are left out, while hidden
                                    // ones are kept and flagged.
                                    return !d.Attributes.HasFlag(FileAttributes.System);
                                } catch {
                                    return false;
                                }
                            })
                            .OrderBy(d => d.Name)
                            .Select(d => 
                            {
                                try 
                                {
                                    // Names, times and attributes are copied into an anonymous
                                    // record here so later phases need no more file system calls;
                                    // an entry that fails during the copy becomes null and is
                                    // filtered out.
                                    return new
                                    {
                                        Name = d.Name,
                                        FullName = d.FullName,
                                        LastWriteTime = d.LastWriteTime,
                                        Attributes = d.Attributes,
                                        IsHidden = d.Attributes.HasFlag(FileAttributes.Hidden)
                                    };
                                } 
                                catch 
                                {
                                    return null;
                                }
                            })
                            .Where(d => d != null)
                            .ToList();
                            
                        // システム属性のファイルを除外して名前順に列挙
                        var files = dirInfo.EnumerateFiles()
                            .Where(f => {
                                try {
                                    return !f.Attributes.HasFlag(FileAttributes.System);
                                } catch {
                                    return false;
                                }
                            })
                            .OrderBy(f => f.Name)
                            .Select(f => 
                            {
                                try 
                                {
                                    // Files also capture Length, which feeds both the size text
                                    // and size sorting.
                                    return new
                                    {
                                        Name = f.Name,
                                        FullName = f.FullName,
                                        Extension = f.Extension,
                                        Length = f.Length,
                                        LastWriteTime = f.LastWriteTime,
                                        Attributes = f.Attributes,
                                        IsHidden = f.Attributes.HasFlag(FileAttributes.Hidden)
                                    };
                                } 
                                catch 
                                {
                                    return null;
                                }
                            })
                            .Where(f => f != null)
                            .ToList();
                        
                            return new { Directories = directories, Files = files };
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // Access denied returns null without logging; any other error is logged
                        // and also returns null.
                        return null;
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Warn($"Error loading files for {path}: {ex.Message}", ex);
                        return null;
                    }
                }, cancellationToken); // キャンセレーショントークンを渡す
                
                // On null the load ends with a completion event and no progress beyond 0, and
                // FileItems stays empty.
                if (fileData == null)
                {
                    // ファイル読み込みに失敗した場合は、最小限の処理で終了
                    GpsLoadingCompleted?.Invoke(this, EventArgs.Empty);
                    return;
                }
                
                // 進捗報告: ファイル一覧読み込み完了（10%）
                ReportProgress(ProgressStage.FileListReading, 1, 1, "ファイル一覧の読み込みが完了しました");
                
                // フェーズ2: FileListPreparing - FileItemオブジェクト作成
                
                // 進捗報告: ファイル一覧準備開始（10-15%段階）
                ReportProgress(ProgressStage.FileListPreparing, 0, 1, "ファイル一覧を準備しています...");
                
                // Builds FileItem objects on the thread pool and sorts them with the current
                // settings, so FileItems receives them already in their final order.
                var allItems = await Task.Run(() =>
                {
                    var items = new List<FileItem>();
                    
                    // ディレクトリ追加（フォルダ）
                    // nullの参照チェック
                    if (fileData.Directories != null)
                    {
                        foreach (var dirData in fileData.Directories)
                        {
                            // nullの参照チェック
                            if (dirData != null)
                            {
                                // Folders get an empty size text and no SizeBytes value; Icon
                                // starts null until LoadIconsAsync fills it.
                                items.Add(new FileItem
                                {
                                    Name = dirData.Name,
                                    FullPath = dirData.FullName,
                                    Type = LocalizationHelper.UI.Folder, // ローカライズ対応
                                    Size = "",
                                    Modified = dirData.LastWriteTime,
                                    Icon = null, // アイコンは後で非同期読み込み
                                    IsDirectory = true,
                                    IsHidden = dirData.IsHidden,
                                    Attributes = dirData.Attributes
                                });
                            }
                        }
                    }
                    
                    // ファイル追加
                    // nullの参照チェック
                    if (fileData.Files != null)
                    {
                        foreach (var fileDataItem in fileData.Files)
                        {
                            // nullの参照チェック
                            if (fileDataItem != null)
                            {
                                // Files keep the byte count in SizeBytes next to the formatted
                                // size, and HasGpsInfo stays false until the GPS phase checks the
                                // file.
                                items.Add(new FileItem
                                {
                                    Name = fileDataItem.Name,
                                    FullPath = fileDataItem.FullName,
                                    Type = LocalizationHelper.GetFileTypeDisplayName(fileDataItem.Extension), // ローカライズ対応
                                    Size = LocalizationHelper.FormatFileSize(fileDataItem.Length), // ローカライズ対応
                                    SizeBytes = fileDataItem.Length,
                                    Modified = fileDataItem.LastWriteTime,
                                    Icon = null, // アイコンは後で非同期読み込み
                                    IsDirectory = false,
                                    IsHidden = fileDataItem.IsHidden,
                                    Attributes = fileDataItem.Attributes,
                                    HasGpsInfo = false // GPS情報は後で非同期チェック
                                });
                            }
                        }
                    }
                    
                    // 現在のソート設定でソート
                    return SortItemsCore(items, CurrentSortColumn, SortAscending);
                }, cancellationToken);
                
                // 進捗報告: ファイル一覧準備完了（15%）
                ReportProgress(ProgressStage.FileListPreparing, 1, 1, "ファイル一覧の準備が完了しました");
                
                // GPS情報チェック対象のメディアファイル
                var jpegFilesList = allItems
                    .Where(item => !item.IsDirectory)
                    .Where(item => ExifGpsChecker.IsSupportedMediaExtension(item.FullPath))
                    .ToList();
                
                // フェーズ3: FileListDisplaying - Dispatcher経由でのUI投入
                
                // 進捗報告: ファイル一覧表示開始（15-20%段階）
                ReportProgress(ProgressStage.FileListDisplaying, 0, Math.Max(1, allItems.Count), "ファイル一覧を表示しています...");
                
                // バッチ処理でUI投入（50件ごと）
                int batchCount = 0;
                // Items are added 50 at a time at Background priority, so input and rendering can
                // run between batches. Once another folder's load has begun, the rest are dropped.
                for (int i = 0; i < allItems.Count && !cancellationToken.IsCancellationRequested; i += 50)
                {
                    // Example: 230 items produce batches starting at 0, 50, 100, 150 and 200, the
                    // last one holding 30 items.
                    var batch = allItems.Skip(i).Take(50).ToList();
                    
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // Checked again on the UI thread, because cancellation can arrive while
                        // the batch is waiting in the dispatcher queue.
                        if (cancellationToken.IsCancellationRequested) return;
                        foreach (var item in batch)
                        {
                            FileItems.Add(item);
                        }
                    }, System.Windows.Threading.DispatcherPriority.Background);
                    
                    batchCount++;
                    
                    // 進捗報告: ファイル一覧表示進捗（100件ごとと最後に報告）
                    if ((i + batch.Count) % 100 == 0 || i + batch.Count == allItems.Count)
                    {
                        // With 230 items, progress is reported after 100, 200 and 230 items.
                        ReportProgress(ProgressStage.FileListDisplaying, i + batch.Count, allItems.Count, 
                            $"ファイル一覧を表示しています...");
                    }
                    
                    // UIスレッドに制御を譲る（描画更新を許可）
                    if (batchCount % 3 == 0)  // 50件×3=150件ごとに譲る
                    {
                        // Pauses for 1 ms after every third batch, that is every 150 items.
                        await Task.Delay(1);
                    }
                }
                // A cancelled load stops here without a completion event; the load that cancelled
                // it reports its own progress.
                if (cancellationToken.IsCancellationRequested) return;
                
                // 進捗報告: ファイル一覧表示完了（20%）
                ReportProgress(ProgressStage.FileListDisplaying, allItems.Count, allItems.Count, "ファイル一覧の表示が完了しました");
                
                if (jpegFilesList.Count > 0)
                {
                    // GPS checking starts without being awaited and runs alongside the icon task
                    // below; both use this load's token.
                    LoadGpsInfoAsync(jpegFilesList, cancellationToken);
                    
                    // アイコン読み込みはGPS情報取得とは独立して非同期実行
                    _ = Task.Run(async () => 
                    {
                        // Icon loading runs on the thread pool but sends each batch to the UI
                        // thread. Because overall progress never goes down, icon reports in the
                        // 20–40 range stop moving the bar once GPS reports have passed 40.
                        await LoadIconsAsync(allItems, cancellationToken);
                        if (cancellationToken.IsCancellationRequested) return;
                        
                        // 進捗報告: アイコン読み込み完了（40%）
                        ReportProgress(ProgressStage.IconLoading, allItems.Count, allItems.Count, "アイコン取得が完了しました");
                        // Raises GpsLoadingCompleted when icons are done, independent of the GPS
                        // task's own completion event.
                        Application.Current.Dispatcher.InvokeAsync(() => 
                        {
                            GpsLoadingCompleted?.Invoke(this, EventArgs.Empty);
                        }, System.Windows.Threading.DispatcherPriority.Background);
                    });
                }
                else
                {
                    // メディアファイルがない場合はアイコンのみ読み込む
                    _ = Task.Run(async () => 
                    {
                        // Without supported media files, icon loading alone finishes the load and
                        // raises the completion event.
                        await LoadIconsAsync(allItems, cancellationToken);
                        if (cancellationToken.IsCancellationRequested) return;
                        
                        Application.Current.Dispatcher.InvokeAsync(() => 
                        {
                            GpsLoadingCompleted?.Invoke(this, EventArgs.Empty);
                        }, System.Windows.Threading.DispatcherPriority.Background);
                    });
                }
            }
            catch (Exception ex)
            {
                // Errors in the listing, preparing or display phases are logged and end the load
                // without a completion event.
                AppLogger.Warn($"[PERF ERROR] Error in LoadFiles: {ex.Message}", ex);
            }
            finally
            {
                // ロード完了後にロード中パス状態をクリア
                lock (_loadingPathLock)
                {
                    // The marker is cleared only if no later call has replaced it with another
                    // path. This runs when the display phase ends, so the same path can be loaded
                    // again while its icons and GPS checks are still running.
                    if (string.Equals(_currentLoadingPath, path, StringComparison.OrdinalIgnoreCase))
                    {
                        _currentLoadingPath = null;
                    }
                }
            }
        }
        
        /// <summary>
        /// アイコンを非同期で読み込み（FileListReading/FileListPreparing完了後）
        /// </summary>
        private async Task LoadIconsAsync(List<FileItem> items, CancellationToken cancellationToken)
        {
            // 進捗報告: アイコン取得開始（20%段階）
            ReportProgress(ProgressStage.IconLoading, 0, Math.Max(1, items.Count), "アイコンを読み込んでいます...");
            
            // アイコン処理を細かいバッチに分割してUIスレッドに制御を戻す
            const int batchSize = 10;
            // Works in batches of 10 items, each run on the UI thread at Background priority, so
            // the icon lookups happen on the UI thread while this loop itself runs wherever the
            // caller started it.
            var totalItems = items.Count;
            var processedCount = 0;
            
            for (int i = 0; i < totalItems; i += batchSize)
            {
                // 作業キャンセル時は即座に抜ける
                if (cancellationToken.IsCancellationRequested)
                    return;
                
                var currentBatch = items.Skip(i).Take(batchSize).ToList();
                
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    foreach (var item in currentBatch)
                    {
                        // Cancellation ends the current batch early; the outer loop then returns
                        // at its next check.
                        if (cancellationToken.IsCancellationRequested)
                            return;
                            
                        try
                        {
                            System.Windows.Media.ImageSource? icon = item.IsDirectory 
                                ? SystemIconHelper.GetDirectoryIcon(item.FullPath) 
                                : SystemIconHelper.GetFileIcon(item.FullPath);
                            
                            // A null icon leaves the item's existing Icon in place.
                            if (icon != null)
                            {
                                item.Icon = icon;
                            }
                        }
                        catch (Exception ex)
                        {
                            AppLogger.Warn($"Error loading icon for {item.FullPath}: {ex.Message}", ex);
                        }
                    }
                }, System.Windows.Threading.DispatcherPriority.Background);
                
                processedCount += currentBatch.Count;
                
                // 進捗報告: アイコン取得の進捗（50件ごとにチェック）
                if (processedCount % 50 == 0 || processedCount == totalItems)
                {
                    // Reports every 50 processed items and at the end, e.g. 125 items report at
                    // 50, 100 and 125.
                    ReportProgress(ProgressStage.IconLoading, processedCount, totalItems, 
                        $"アイコンを読み込んでいます...");
                }
                
                // 5バッチごとに1msだけUIスレッドに制御を譲る
                if (i / batchSize % 5 == 0) // 50件ごとにUIスレッドに制御を譲る
                {
                    // The condition holds when i / 10 is a multiple of 5, that is after the
                    // batches starting at 0, 50, 100 and so on.
                    await Task.Delay(1); // 1msで制御を戻す - 最小限の遅延
                }
            }
            
            // 進捗報告: アイコン取得完了（40%）
            ReportProgress(ProgressStage.IconLoading, totalItems, totalItems, "アイコンの読み込みが完了しました");
        }
        
        /// <summary>
        /// Folders always come before files: the first key is 0 for folders and 1 for files and
        /// stays ascending whatever the direction, so descending only reverses the order inside
        /// each group. Any unknown sort key sorts by Name, and the result is a new list.
        /// </summary>
        private static List<FileItem> SortItemsCore(IEnumerable<FileItem> items, string sortBy, bool ascending)
        {
            // フォルダを先頭にしてから指定列でソート
            IOrderedEnumerable<FileItem> sortedItems = items.OrderBy(f => f.IsDirectory ? 0 : 1);
            
            switch (sortBy)
            {
                case "Name":
                default:
                    // Name and Type compare ordinally ignoring case, the same comparison
                    // CompareForSort uses when inserting single items.
                    sortedItems = ascending 
                        ? sortedItems.ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                        : sortedItems.ThenByDescending(f => f.Name, StringComparer.OrdinalIgnoreCase);
                    break;
                case "Modified":
                    // Modified sorts by the DateTime value of the last write time.
                    sortedItems = ascending 
                        ? sortedItems.ThenBy(f => f.Modified)
                        : sortedItems.ThenByDescending(f => f.Modified);
                    break;
                case "Type":
                    sortedItems = ascending 
                        ? sortedItems.ThenBy(f => f.Type, StringComparer.OrdinalIgnoreCase)
                        : sortedItems.ThenByDescending(f => f.Type, StringComparer.OrdinalIgnoreCase);
                    break;
                case "Size":
                    sortedItems = ascending 
                        ? sortedItems.ThenBy(f => {
                                // Folders return -1 here, but the first key has already separated
                                // them from files.
                                if (f.IsDirectory)
                                {
                                    return -1; // フォルダは常に先頭
                                }
                                else
                                {
                                    // A file whose size is not yet known can trigger a disk read
                                    // in GetSizeForSortStatic.
                                    return GetSizeForSortStatic(f);
                                }
                            })
                        : sortedItems.ThenByDescending(f => {
                                if (f.IsDirectory)
                                {
                                    return -1;
                                }
                                else
                                {
                                    return GetSizeForSortStatic(f);
                                }
                            });
                    break;
            }
            
            return sortedItems.ToList();
        }
        
        private static long GetSizeForSortStatic(FileItem item)
        {
            // Returns the cached SizeBytes when it is 0 or more; otherwise it reads the file
            // length once and stores it in the item so later comparisons use the cache. A missing
            // file or a failed read gives 0 and caches nothing.
            if (item.IsDirectory)
                return -1; // フォルダ優先
                
            if (item.SizeBytes >= 0)
                return item.SizeBytes;
                
            // サイズ未取得の場合はファイルから取得
            try
            {
                if (File.Exists(item.FullPath))
                {
                    var fileInfo = new FileInfo(item.FullPath);
                    var size = fileInfo.Length;
                    item.SizeBytes = size; // 取得したサイズを記憶しておく
                    return size;
                }
            }
            catch
            {
                // ignore - 取得に失敗した場合は0として扱う
            }
            return 0;
        }
        
        // GPS情報バッチ処理（非同期）
        private async Task LoadGpsInfoAsync(List<FileItem> jpegFiles, CancellationToken cancellationToken)
        {
            // The stopwatch times the 500 ms gaps between reports from the workers.
            var sw = Stopwatch.StartNew();
                
            if (jpegFiles.Count == 0)
            {
                // GPS情報がない場合でも完了通知
                ReportProgress(ProgressStage.GpsLoading, 1, 1, "GPS情報の読み込みが完了しました");
                // An empty list reports GPS complete, which is 100%, and raises completion on the
                // calling thread.
                GpsLoadingCompleted?.Invoke(this, EventArgs.Empty);
                return;
            }
            
            int totalJpegFiles = jpegFiles.Count;
            
            // 進捗報告: GPS情報取得開始（40%）
            ReportProgress(ProgressStage.GpsLoading, 0, totalJpegFiles, "GPS位置情報を読み込んでいます...");
            
            // 進捗報告タイミングの制御用変数
            int processedFiles = 0;
            var lockObj = new object();
            var lastReportTime = sw.ElapsedMilliseconds;
            
            // At most six files are checked at once; the options' token makes Parallel.ForEach
            // stop starting new items and throw OperationCanceledException when the load is
            // cancelled.
            var parallelOptions = new ParallelOptions
            {
                MaxDegreeOfParallelism = 6,
                CancellationToken = cancellationToken
            };
            
            // Timerベースの進捗更新（500ms間隔で安定した更新）
            var progressTimer = new System.Timers.Timer(500); // 500ms間隔
            // The timer fires on thread-pool threads every 500 ms so the bar moves even while no
            // file finishes; it reads processedFiles under lockObj and stops itself once every
            // file is counted.
            progressTimer.AutoReset = true;
            progressTimer.Elapsed += (s, e) =>
            {
                int currentProcessed;
                lock (lockObj)
                {
                    currentProcessed = processedFiles;
                }
                
                if (currentProcessed < totalJpegFiles)
                {
                    ReportProgress(ProgressStage.GpsLoading, currentProcessed, Math.Max(1, totalJpegFiles), 
                        "GPS位置情報を読み込んでいます...");
                }
                else
                {
                    ((System.Timers.Timer)s)?.Stop(); // 処理完了したら自動停止
                }
            };
            progressTimer.Start();
            
            await Task.Run(() =>
            {
                try
                {
                    int lastReportedProgress = -1;
                    
                    // Parallel.ForEach blocks until all items finish, which is why it runs inside
                    // Task.Run instead of on the caller's thread.
                    Parallel.ForEach(jpegFiles, parallelOptions, fileItem =>
                    {
                        // キャンセル要求が来た場合は処理を中断
                        if (cancellationToken.IsCancellationRequested)
                            return;
                            
                        try
                        {
                            // The EXIF check runs outside the lock so several files are read at
                            // once; only the result and the shared counters are updated under
                            // lockObj.
                            var hasGpsInfo = CheckGpsInfo(fileItem.FullPath);
                            
                            lock (lockObj)
                            {
                                fileItem.HasGpsInfo = hasGpsInfo;
                                
                                // 進捗カウントの更新
                                var currentProcessed = ++processedFiles;
                                var currentTime = sw.ElapsedMilliseconds;
                                
                                // 進捗報告のタイミング制御
                                var currentProgress = (int)((double)currentProcessed / totalJpegFiles * 100);
                                // Example: with 1000 files the integer percent rises every 10
                                // files and 1000 / 100 is 10, so about every tenth file reports;
                                // with 50 files each file adds 2%, so every file reports. The 500
                                // ms test covers slow files, and the first and last file always
                                // report.
                                bool shouldReport = 
                                    currentProgress > lastReportedProgress || // 進捗が進んだ場合
                                    currentProcessed % Math.Max(1, totalJpegFiles / 100) == 0 || // 約1%ごと
                                    currentTime - lastReportTime >= 500 || // 500ms以上経過
                                    currentProcessed == 1 || // 最初の1つ
                                    currentProcessed == totalJpegFiles; // 最後の1つ
                                    
                                if (shouldReport)
                                {
                                    // lastReportedProgress and lastReportTime are shared by all
                                    // workers and are changed only under lockObj.
                                    lastReportedProgress = currentProgress;
                                    lastReportTime = currentTime;
                                    
                                    // GPS情報チェック結果をUIスレッドで反映
                                    Application.Current.Dispatcher.BeginInvoke(() =>
                                    {
                                        // HasGpsInfo is set on the worker, and its change
                                        // notification is posted to the UI thread only for files
                                        // that trigger a report; the pass after the loop notifies
                                        // every file.
                                        fileItem.OnPropertyChanged(nameof(FileItem.HasGpsInfo));
                                    }, System.Windows.Threading.DispatcherPriority.Background);
                                    
                                    // 進捗報告: GPS情報取得の進捗（40-100%段階）
                                    ReportProgress(ProgressStage.GpsLoading, currentProcessed, totalJpegFiles, 
                                        $"GPS位置情報を読み込んでいます...");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // 個別ファイルのGPS情報取得に失敗してもスキップ
                            AppLogger.Warn($"Error checking GPS info for {fileItem.FullPath}: {ex.Message}", ex);
                        }
                    });
                    
                    // すべての処理が完了したらUIスレッドでHasGpsInfoプロパティを更新
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        // Runs only when the load was not cancelled: it notifies HasGpsInfo for
                        // every file, reports 100%, and only then sets _isLoadingCompleted so this
                        // final report is not dropped; later reports from the timer or the icon
                        // task are ignored.
                        var updateCompletionTask = Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            // GPS情報取得が完了したファイルのHasGpsInfoプロパティを強制的に更新
                            foreach (var jpegFile in jpegFiles)
                            {
                                jpegFile.OnPropertyChanged(nameof(FileItem.HasGpsInfo));
                            }
                            
                            // 進捗報告: GPS情報取得完了（100%）
                            ReportProgress(ProgressStage.GpsLoading, totalJpegFiles, totalJpegFiles, "GPS情報の読み込みが完了しました");
                            
                            // LOCK内で完了フラグを更新
                            lock (_progressLock)
                            {
                                _isLoadingCompleted = true;
                            }
                            
                            // GPS読み込み完了を通知
                            GpsLoadingCompleted?.Invoke(this, EventArgs.Empty);
                        }, System.Windows.Threading.DispatcherPriority.Normal);
                    }
                }
                catch (OperationCanceledException)
                {
                    // 完了通知を送る（キャンセル時でもUI更新を確保する）
                    Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // Cancellation still raises completion on the UI thread so listeners leave
                        // their loading state.
                        GpsLoadingCompleted?.Invoke(this, EventArgs.Empty);
                    }, System.Windows.Threading.DispatcherPriority.Normal);
                }
                catch (Exception ex)
                {
                    AppLogger.Warn($"[PERF GPS] Unexpected error in GPS loading: {ex.Message}", ex);
                    
                    // エラーが発生した場合でも完了通知を送る
                    Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // Any other failure is logged and also raises completion on the UI thread.
                        GpsLoadingCompleted?.Invoke(this, EventArgs.Empty);
                    }, System.Windows.Threading.DispatcherPriority.Normal);
                }
                finally
                {
                    // タイマーを必ず停止してメモリ漏洩を防ぐ
                    try
                    {
                        // Stopping and disposing here covers normal, cancelled and failed runs
                        // alike.
                        progressTimer.Stop();
                        progressTimer.Dispose();
                    }
                    catch { }
                }
            });
        }

        /// <summary>
        /// Rejects blank text, text shorter than three characters and text without a colon, so "C:"
        /// is ignored while "C:\" passes, then requires an existing folder.
        /// </summary>
        public async Task NavigateToPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;

            // After Path.GetFullPath normalizes the path, the list load is started without
            // awaiting so the tree expansion runs alongside it with the same path text; LoadFiles
            // handles its own errors.
            try
            {
                // ドライブ文字を含まない短いパスは対象外
                if (path.Length < 3 || !path.Contains(':'))
                    return;
                    
                // 存在しないパスは無視
                if (!Directory.Exists(path))
                    return;

                // 相対パス等の場合は正規化
                path = Path.GetFullPath(path);

                // バックグラウンド作業としてリストビューの反映を開始
                _ = LoadFiles(path);

                // TreeViewを対象パスまで展開
                await ExpandTreeToPathAsync(path);
            }
            catch (Exception ex)
            {
                // 処理を止めず完走させ、エラーログだけ残す
                AppLogger.Warn($"Error navigating to path {path}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 履歴にパスを追加（重複排除・最前面に移動）
        /// </summary>
        public void AddToPathHistory(string path)
        {
            // Example: history [D:\Photos, C:\Temp] plus "c:\temp" removes the old C:\Temp entry
            // and inserts "c:\temp" at the top, giving [c:\temp, D:\Photos]; the casing of the
            // newest call is kept.
            if (string.IsNullOrWhiteSpace(path))
                return;

            // 重複チェック（大文字小文字無視）
            var existingItem = PathHistory.FirstOrDefault(p => 
                string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            
            // 重複削除（既存の同一パスがあれば削除）
            if (existingItem != null)
            {
                PathHistory.Remove(existingItem);
            }
            
            // 先頭に追加（最新が上）
            PathHistory.Insert(0, path);
            
            // 30件制限
            while (PathHistory.Count > MaxHistoryCount)
            {
                // Entries are removed from the end, so the oldest paths go first.
                PathHistory.RemoveAt(PathHistory.Count - 1);
            }
        }

        /// <summary>
        /// Clears every selection, then either selects a quick access child whose path equals the
        /// target, or walks from the PC node through the drive and each folder, expanding nodes and
        /// waiting for their children before looking for the next one.
        /// </summary>
        public async Task ExpandTreeToPathAsync(string targetPath)
        {
            if (string.IsNullOrEmpty(targetPath))
                return;

            // 現在の選択をクリア
            ClearTreeSelection(RootItems);

            // クイックアクセス直下のフォルダと一致する場合はそれを選択
            var quickAccessItem = RootItems.FirstOrDefault(item => item.Name == LocalizationHelper.UI.QuickAccess);
            // The quick access node has an empty path, so it is found by its localized Name; a
            // quick access match ends the search there.
            if (quickAccessItem != null)
            {
                var matchingItem = quickAccessItem.Children?.FirstOrDefault(child => 
                    string.Equals(child.FullPath, targetPath, StringComparison.OrdinalIgnoreCase));
                
                if (matchingItem != null)
                {
                    quickAccessItem.IsExpanded = true;
                    matchingItem.IsSelected = true;
                    
                    return;
                }
            }

            // PCフォルダから対象ドライブを探して展開
            var pathParts = targetPath.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
            // Example: "C:\Users\Me\Pictures" splits into C:, Users, Me and Pictures with root
            // "C:\"; the walk below starts at index 1 because the root already stands for the
            // first part.
            var driveLetter = Path.GetPathRoot(targetPath);
            
            // A path without a root returns here without selecting anything.
            if (string.IsNullOrEmpty(driveLetter))
                return;

            var pcItem = RootItems.FirstOrDefault(item => item.FullPath == "PC");
            if (pcItem == null)
                return;

            // PCフォルダを展開（子要素の読み込みを強制）
            if (!pcItem.IsExpanded)
            {
                // Expanding the node lets it load its children, and the wait gives that load time
                // before the drives are searched.
                pcItem.IsExpanded = true;
                
                // 子要素の読み込み（必要に応じて）
                await WaitForChildrenLoad(pcItem);
            }

            // ドライブを見つける
            FileSystemItem? currentItem = null;
            foreach (var child in pcItem.Children)
            {
                // The first PC child whose FullPath starts with the root, compared
                // case-insensitively, becomes the starting node.
                if (child.FullPath.StartsWith(driveLetter, StringComparison.OrdinalIgnoreCase))
                {
                    currentItem = child;
                    break;
                }
            }

            if (currentItem == null)
                return;

            // ドライブ配下を順に検索・展開
            var currentPath = driveLetter;
            for (int i = 1; i < pathParts.Length; i++)
            {
                // Path.Combine builds the expected child path, e.g. "C:\" and "Users" give
                // "C:\Users", then "C:\Users\Me".
                currentPath = Path.Combine(currentPath, pathParts[i]);
                
                if (!currentItem.IsExpanded)
                {
                    currentItem.IsExpanded = true;
                    
                    // 子要素の読み込みを待機する
                    await WaitForChildrenLoad(currentItem);
                }

                // 次のパスを検索
                var nextItem = currentItem.Children.FirstOrDefault(child => 
                    string.Equals(child.FullPath, currentPath, StringComparison.OrdinalIgnoreCase));
                
                // A missing child stops the walk; the deepest node reached stays expanded but is
                // selected only if its path is the target.
                if (nextItem == null)
                    break;

                currentItem = nextItem;
            }

            // 最終的な対象ノードを選択
            if (currentItem != null && string.Equals(currentItem.FullPath, targetPath, StringComparison.OrdinalIgnoreCase))
            {
                currentItem.IsSelected = true;
            }
        }
        
        /// <summary>
        /// 子要素の読み込み完了を待機する
        /// </summary>
        private async Task WaitForChildrenLoad(FileSystemItem item)
        {
            // Waits for the item's children task for up to 5 seconds; a timeout is treated as done
            // and other failures are logged, so the expansion continues either way. The 20 ms
            // delay afterwards lets the tree update before the next lookup.
            var loadTask = item.WaitForChildrenLoadedAsync();
            // 最大5秒のタイムアウトを設定
            using var timeoutTask = new CancellationTokenSource(5000);
            
            try
            {
                await loadTask.WaitAsync(timeoutTask.Token);
            }
            catch (OperationCanceledException)
            {
                // タイムアウトしたら処理を続行する
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"WaitForChildrenLoad failed for {item.Name}: {ex.Message}", ex);
            }
            
            // UIの描画更新を待機
            await Task.Delay(20);
        }
        
        /// <summary>
        /// TreeView全体を特定パスまで展開
        /// </summary>
        public void ExpandTreeToPath(string targetPath)
        {
            // 非同期メソッドを呼び出し
            ExpandTreeToPathAsync(targetPath);
        }
        
        /// <summary>
        /// ツリー選択状態をクリア
        /// </summary>
        private void ClearTreeSelection(ObservableCollection<FileSystemItem> items)
        {
            // Walks the whole tree depth-first, clearing IsSelected on every node.
            foreach (var item in items)
            {
                item.IsSelected = false;
                if (item.Children?.Count > 0)
                {
                    ClearTreeSelection(item.Children);
                }
            }
        }
        
        /// <summary>
        /// ファイル一覧を指定フィールドでソート
        /// </summary>
        public void SortFileItems(string sortBy, bool ascending = true)
        {
            // An empty list returns before the settings are stored. Otherwise the items are sorted
            // into a new list and the collection is cleared and refilled in that order, which
            // bindings see as a reset followed by one add per item.
            if (FileItems.Count == 0)
            {
                return;
            }
            
            // ソート設定を保存
            CurrentSortColumn = sortBy;
            SortAscending = ascending;
            
            var sortedItems = SortItemsCore(FileItems, sortBy, ascending);
            
            FileItems.Clear();
            foreach (var item in sortedItems)
            {
                FileItems.Add(item);
            }
        }
        
        // ドライブ情報から表示名を取得
        private string GetDriveDisplayName(DriveInfo drive)
        {
            try
            {
                // Example: drive "D:\" with label "Photos" gives "Photos (D:)"; an empty label, or
                // one that throws, leaves the type text. If anything else fails the result is the
                // raw name with the drive type, e.g. "D:\ (Fixed)".
                var driveLetter = drive.Name.TrimEnd('\\');
                var volumeLabel = "";
                
                try
                {
                    if (!string.IsNullOrEmpty(drive.VolumeLabel))
                    {
                        volumeLabel = drive.VolumeLabel;
                    }
                }
                catch
                {
                    // ボリュームラベルは任意なので無視
                }
                
                return GetLocalizedDriveName(driveLetter, drive.DriveType, volumeLabel);
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error getting display name for drive {drive.Name}: {ex.Message}", ex);
                return $"{drive.Name} ({drive.DriveType})";
            }
        }

        
        // ドライブ種別に応じたローカライズ表示名を作成
        private string GetLocalizedDriveName(string driveLetter, DriveType driveType, string volumeLabel)
        {
            string displayName;
            // A non-empty volume label wins over the type text, and the drive letter is appended
            // in parentheses, e.g. ("C:", Fixed, "") gives the local disk text followed by "
            // (C:)".
            switch (driveType)
            {
                case DriveType.Fixed:
                    displayName = string.IsNullOrEmpty(volumeLabel) ? LocalizationHelper.DriveTypes.LocalDisk : volumeLabel;
                    break;
                case DriveType.Removable:
                    displayName = string.IsNullOrEmpty(volumeLabel) ? LocalizationHelper.DriveTypes.RemovableDisk : volumeLabel;
                    break;
                case DriveType.CDRom:
                    displayName = string.IsNullOrEmpty(volumeLabel) ? LocalizationHelper.DriveTypes.DVDDrive : volumeLabel;
                    break;
                case DriveType.Network:
                    displayName = string.IsNullOrEmpty(volumeLabel) ? LocalizationHelper.DriveTypes.NetworkDrive : volumeLabel;
                    break;
                case DriveType.Ram:
                    displayName = string.IsNullOrEmpty(volumeLabel) ? LocalizationHelper.DriveTypes.RAMDisk : volumeLabel;
                    break;
                default:
                    displayName = string.IsNullOrEmpty(volumeLabel) ? LocalizationHelper.DriveTypes.Disk : volumeLabel;
                    break;
            }
            
            return $"{displayName} ({driveLetter})";
        }
        

        
        // ネットワーク共有名を抽出
        private string ExtractShareName(string uncPath)
        {
            // Examples: "\\server\share\dir" gives "share", "\\server" gives "server", and text
            // that does not start with two backslashes is returned as it is.
            try
            {
                // \\server\share から shareを抽出
                if (string.IsNullOrEmpty(uncPath) || !uncPath.StartsWith("\\\\"))
                    return uncPath;
                
                var parts = uncPath.TrimStart('\\').Split('\\');
                if (parts.Length >= 2)
                {
                    return parts[1]; // server名に次ぐ共有名を返す
                }
                else if (parts.Length == 1)
                {
                    return parts[0]; // server名のみの場合はserver名を返す
                }
                
                return uncPath;
            }
            catch
            {
                return uncPath;
            }
        }
        
        
        // GPS情報チェック
        private bool CheckGpsInfo(string filePath)
        {
            // Forwards to ExifGpsChecker.HasGpsInfo; the GPS workers call it from several threads
            // at once.
            return ExifGpsChecker.HasGpsInfo(filePath);
        }
        
        // UI文字列の更新通知
        public void RefreshAllUIStrings()
        {
            // Each menu text is re-read by its binding after its notification; then the detail
            // view is rebuilt for new header texts, tree node names are refreshed and file row
            // texts are re-notified. An exception is logged and skips the remaining steps.
            try
            {
                
                // ViewModelの全プロパティをリフレッシュ
                OnPropertyChanged(nameof(SettingsMenuText));
                OnPropertyChanged(nameof(ApiKeySettingMenuText));
                OnPropertyChanged(nameof(AboutMenuText));
                OnPropertyChanged(nameof(LanguageMenuText));
                OnPropertyChanged(nameof(SendToMenuText));
                OnPropertyChanged(nameof(DetailInfoText));
                OnPropertyChanged(nameof(ExifInfoText));
                OnPropertyChanged(nameof(MarkerButtonText));
                OnPropertyChanged(nameof(DisplayButtonText));
                OnPropertyChanged(nameof(SplitViewButtonText));
                OnPropertyChanged(nameof(AddressLabel));
                OnPropertyChanged(nameof(RefreshMenuText));
                OnPropertyChanged(nameof(AddressMenuText));
                OnPropertyChanged(nameof(CopyMenuText));
                OnPropertyChanged(nameof(CsvExportMenuText));
                OnPropertyChanged(nameof(CutMenuText));
                OnPropertyChanged(nameof(DeleteMenuText));
                OnPropertyChanged(nameof(DirectionMenuText));
                OnPropertyChanged(nameof(DisplayTooltipText));
                OnPropertyChanged(nameof(EditGpsInfoMenuText));
                OnPropertyChanged(nameof(FileNamesMenuText));
                OnPropertyChanged(nameof(GoogleMapHybridMenuText));
                OnPropertyChanged(nameof(GoogleMapRoadmapMenuText));
                OnPropertyChanged(nameof(GoogleMapSatelliteMenuText));
                OnPropertyChanged(nameof(GoogleMapTerrainMenuText));
                OnPropertyChanged(nameof(HeaderDisplayMenuText));
                OnPropertyChanged(nameof(HorizontalResolutionMenuText));
                OnPropertyChanged(nameof(ImageHeightMenuText));
                OnPropertyChanged(nameof(ImageWidthMenuText));
                OnPropertyChanged(nameof(LargeIconsMenuText));
                OnPropertyChanged(nameof(LatitudeMenuText));
                OnPropertyChanged(nameof(ListMenuText));
                OnPropertyChanged(nameof(LongitudeMenuText));
                OnPropertyChanged(nameof(MarkerTooltipText));
                OnPropertyChanged(nameof(MediumIconsMenuText));
                OnPropertyChanged(nameof(OpenInGoogleMapsMenuText));
                OnPropertyChanged(nameof(OpenMenuText));
                OnPropertyChanged(nameof(OsmCycleMenuText));
                OnPropertyChanged(nameof(OsmHumanitarianMenuText));
                OnPropertyChanged(nameof(OsmStandardMenuText));
                OnPropertyChanged(nameof(PasteMenuText));
                OnPropertyChanged(nameof(PhotoDirectionMenuText));
                OnPropertyChanged(nameof(PhotoTakenDateMenuText));
                OnPropertyChanged(nameof(PinMenuText));
                OnPropertyChanged(nameof(PropertiesMenuText));
                OnPropertyChanged(nameof(RemoveGpsInfoMenuText));
                OnPropertyChanged(nameof(RenameMenuText));
                OnPropertyChanged(nameof(SingleViewMenuText));
                OnPropertyChanged(nameof(SmallIconsMenuText));
                OnPropertyChanged(nameof(SplitViewTooltipText));
                OnPropertyChanged(nameof(ThumbnailMenuText));
                OnPropertyChanged(nameof(TitleMenuText));
                OnPropertyChanged(nameof(VerticalResolutionMenuText));
                
                // DetailViewのヘッダーテキストを再生成
                RecreateDetailView();
                
                // ファイルツリー表示をリフレッシュ
                UpdateTreeViewLocalization();
                
                // ファイル一覧の表示文字列を更新
                UpdateFileItemsLocalization();
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error refreshing UI strings: {ex.Message}", ex);
            }
        }
        
        // FileItemsのローカライズ表示を更新
        private void UpdateFileItemsLocalization()
        {
            try
            {
                // Re-notifies the localized name, type and date texts of each row so the bindings
                // read them in the new language.
                foreach (var item in FileItems)
                {
                    item.OnPropertyChanged(nameof(FileItem.LocalizedName));
                    item.OnPropertyChanged(nameof(FileItem.LocalizedType));
                    item.OnPropertyChanged(nameof(FileItem.LocalizedModifiedString));
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error updating file items localization: {ex.Message}", ex);
            }
        }
        
        // TreeView全体のローカライズ表示を更新
        public void UpdateTreeViewLocalization()
        {
            try
            {
                // TreeViewの全ノードに対してローカライズ変更を適用
                foreach (var item in RootItems)
                {
                    // Each root is updated recursively with all of its descendants.
                    UpdateItemLocalization(item);
                }
                
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error updating TreeView localization: {ex.Message}", ex);
            }
        }
        
        // 個別アイテムのローカライズ表示を更新
        private void UpdateItemLocalization(FileSystemItem item)
        {
            try
            {
                // PCを特別処理
                if (item.FullPath == "PC")
                {
                    // The PC node is recognized by its marker path and gets the current PC text.
                    item.Name = LocalizationHelper.UI.PC;
                }
                // クイックアクセスを特別処理  
                else if (item.Name == LocalizationHelper.UI.QuickAccess || 
                         item.Name == "Quick access" || 
                         item.Name == "クイックアクセス")
                {
                    // Matching the current text and both fixed names finds the quick access node
                    // whatever language it was last named in.
                    item.Name = LocalizationHelper.UI.QuickAccess;
                }
                // ドライブを特別処理
                else if (!string.IsNullOrEmpty(item.FullPath) && 
                         item.FullPath.Length <= 3 && 
                         item.FullPath.EndsWith(":\\"))
                {
                    try
                    {
                        // Drive roots are recognized by a path of at most three characters ending
                        // in ":\", e.g. "C:\"; only ready drives are renamed, and others keep
                        // their old name.
                        var drive = new DriveInfo(item.FullPath);
                        if (drive.IsReady)
                        {
                            var driveLetter = drive.Name.TrimEnd('\\');
                            var volumeLabel = "";
                            
                            try
                            {
                                if (!string.IsNullOrEmpty(drive.VolumeLabel))
                                {
                                    volumeLabel = drive.VolumeLabel;
                                }
                            }
                            catch
                            {
                                // ボリュームラベルの取得に失敗した場合は空白のまま
                            }
                            
                            var localizedName = GetLocalizedDriveName(driveLetter, drive.DriveType, volumeLabel);
                            item.Name = localizedName;
                            
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Warn($"Error updating drive name for {item.FullPath}: {ex.Message}", ex);
                    }
                }
                // その他のフォルダ
                else if (!string.IsNullOrEmpty(item.FullPath))
                {
                    // フルパスからフォルダ名を抽出してローカライズ
                    var folderName = Path.GetFileName(item.FullPath);
                    // Path.GetFileName of a folder path gives its last part, e.g. "Pictures" from
                    // "C:\Users\Me\Pictures"; a node with an empty path keeps its name.
                    if (!string.IsNullOrEmpty(folderName))
                    {
                        var localizedFolderName = GetLocalizedFolderName(folderName, item.FullPath);
                        item.Name = localizedFolderName;
                    }
                }
                
                // 子ノードを再帰的に更新
                if (item.Children != null)
                {
                    // Children are updated even when the node itself was not renamed.
                    foreach (var child in item.Children)
                    {
                        UpdateItemLocalization(child);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error updating item localization: {ex.Message}", ex);
            }
        }
        
        // フォルダ名をフルパスに基づいてローカライズ
        private string GetLocalizedFolderName(string originalName, string fullPath)
        {
            try
            {
                // ダウンロードフォルダはSpecialFolderにないため個別に判定
                var downloadsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                
                // 特殊フォルダとそのパスの対応
                var specialFolders = new (Environment.SpecialFolder Folder, string FolderPath)[]
                {
                    (Environment.SpecialFolder.Desktop, Environment.GetFolderPath(Environment.SpecialFolder.Desktop)),
                    (Environment.SpecialFolder.MyDocuments, Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
                    (Environment.SpecialFolder.MyPictures, Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)),
                    (Environment.SpecialFolder.MyMusic, Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)),
                    (Environment.SpecialFolder.MyVideos, Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)),
                    (Environment.SpecialFolder.Favorites, Environment.GetFolderPath(Environment.SpecialFolder.Favorites)),
                };
                
                // Special folders are matched by full path, so only the real Downloads, Desktop,
                // Documents, Pictures, Music, Videos or Favorites folder gets the special name,
                // not another folder that happens to share the name.
                if (!string.IsNullOrEmpty(downloadsPath) && string.Equals(fullPath, downloadsPath, StringComparison.OrdinalIgnoreCase))
                {
                    return LocalizationHelper.JpEn("ダウンロード", "Downloads");
                }
                
                foreach (var (folder, folderPath) in specialFolders)
                {
                    if (!string.IsNullOrEmpty(folderPath) && string.Equals(fullPath, folderPath, StringComparison.OrdinalIgnoreCase))
                    {
                        return LocalizationHelper.GetSpecialFolderDisplayName(folder);
                    }
                }
                
                // 一般的なフォルダ名のローカライズ
                var commonFolderName = LocalizationHelper.GetCommonFolderDisplayName(originalName);
                // Otherwise the plain name goes through GetCommonFolderDisplayName; any exception
                // returns the original name.
                if (commonFolderName != originalName)
                {
                    return commonFolderName;
                }
                
                return originalName;
            }
            catch (Exception)
            {
                return originalName;
            }
        }

        #region ファイル操作

        /// <summary>
        /// FileItemを作成
        /// </summary>
        public FileItem? CreateFileItemFromPath(string filePath)
        {
            try
            {
                // Folders are checked first; a path that is neither an existing folder nor an
                // existing file, or that fails while being read, gives null. Icon and the GPS flag
                // start empty and are filled by AddFileItemWithSort.
                if (Directory.Exists(filePath))
                {
                    var dirInfo = new DirectoryInfo(filePath);
                    return new FileItem
                    {
                        Name = dirInfo.Name,
                        FullPath = dirInfo.FullName,
                        Type = LocalizationHelper.UI.Folder, // ローカライズ対応
                        Size = "",
                        Modified = dirInfo.LastWriteTime,
                        Icon = null, // アイコンは非同期で読み込む
                        IsDirectory = true,
                        IsHidden = dirInfo.Attributes.HasFlag(FileAttributes.Hidden),
                        Attributes = dirInfo.Attributes
                    };
                }
                else if (File.Exists(filePath))
                {
                    var fileInfo = new FileInfo(filePath);
                    return new FileItem
                    {
                        Name = fileInfo.Name,
                        FullPath = fileInfo.FullName,
                        Type = LocalizationHelper.GetFileTypeDisplayName(fileInfo.Extension), // ローカライズ対応
                        Size = LocalizationHelper.FormatFileSize(fileInfo.Length), // ローカライズ対応
                        SizeBytes = fileInfo.Length,
                        Modified = fileInfo.LastWriteTime,
                        Icon = null, // アイコンは非同期で読み込む
                        IsDirectory = false,
                        IsHidden = fileInfo.Attributes.HasFlag(FileAttributes.Hidden),
                        Attributes = fileInfo.Attributes,
                        HasGpsInfo = false // GPS情報は非同期で取得する
                    };
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error creating FileItem from path {filePath}: {ex.Message}", ex);
            }
            
            return null;
        }

        /// <summary>
        /// FileItemCollectionにソート済みの位置でFileItemを挿入
        /// </summary>
        public void AddFileItemWithSort(FileItem newItem)
        {
            // A null item is ignored; otherwise it is inserted at its sorted position, then its
            // icon is loaded and, for supported media, its GPS flag checked.
            if (newItem == null) return;

            // 現在のソート設定に基づいて挿入位置を決定
            int insertIndex = FindInsertIndex(newItem);
            // Inserting at the found index relies on FileItems already being in the current sort
            // order.
            FileItems.Insert(insertIndex, newItem);
            
            // アイコンの読み込み
            LoadIconForItem(newItem);
            
            // GPS情報チェック（画像ファイルの場合のみ）
            if (ExifGpsChecker.IsSupportedMediaExtension(newItem.FullPath))
            {
                // The GPS check is not awaited, so this method returns before the flag is known.
                _ = LoadGpsInfoForItemAsync(newItem);
            }
        }

        /// <summary>
        /// 新規アイテムのソート時の挿入位置を求める（二分探索）
        /// </summary>
        private int FindInsertIndex(FileItem newItem)
        {
            // ソート順序：最初はフォルダ, その次にファイル
            int left = 0;
            // Searches only inside its own group: folders in [0, folder count) and files in
            // [folder count, end), which assumes every folder is at the front. Equal items send
            // the search right, so the new item lands after existing equal ones. Example: two
            // folders then files Apple and Cherry, inserting Banana by Name ascending: left 2,
            // right 4, mid 3 Cherry is greater so right 3, mid 2 Apple is not so left 3, giving
            // index 3.
            int right = FileItems.Count;
            
            // 同じ種別（フォルダ/ファイル）の範囲に絞り込む
            if (newItem.IsDirectory)
            {
                // フォルダはフォルダの範囲内
                right = FileItems.Count(f => f.IsDirectory);
            }
            else
            {
                // ファイルはフォルダの後ろから末尾まで
                left = FileItems.Count(f => f.IsDirectory);
            }
            
            // 二分探索で挿入位置を特定
            while (left < right)
            {
                int mid = (left + right) / 2;
                int comparison = CompareForSort(FileItems[mid], newItem);
                
                if (comparison <= 0)
                {
                    left = mid + 1;
                }
                else
                {
                    right = mid;
                }
            }
            
            return left;
        }

        /// <summary>
        /// ソート用の比較関数
        /// </summary>
        private int CompareForSort(FileItem a, FileItem b)
        {
            // Uses the stored sort settings and negates the result for descending, so the same
            // binary search works in either direction. Size compares through GetSizeForSortStatic,
            // which may read and cache a file's length.
            int result;
            switch (CurrentSortColumn)
            {
                case "Name":
                    result = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                    break;
                case "Modified":
                    result = a.Modified.CompareTo(b.Modified);
                    break;
                case "Type":
                    result = string.Compare(a.Type, b.Type, StringComparison.OrdinalIgnoreCase);
                    break;
                case "Size":
                    var sizeA = GetSizeForSortStatic(a);
                    var sizeB = GetSizeForSortStatic(b);
                    result = sizeA.CompareTo(sizeB);
                    break;
                default:
                    result = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                    break;
            }
            
            return SortAscending ? result : -result;
        }

        /// <summary>
        /// FileItemCollectionからファイルアイテムを削除
        /// </summary>
        public bool RemoveFileItemByPath(string filePath)
        {
            // Only the first case-insensitive match is removed; returns false when nothing
            // matches.
            var itemToRemove = FileItems.FirstOrDefault(f => 
                string.Equals(f.FullPath, filePath, StringComparison.OrdinalIgnoreCase));
            
            if (itemToRemove != null)
            {
                return FileItems.Remove(itemToRemove);
            }
            return false;
        }

        /// <summary>
        /// 複数のファイルパスから対象アイテムを一括削除
        /// </summary>
        public void RemoveFileItemsByPaths(IEnumerable<string> filePaths)
        {
            // Paths go into a case-insensitive set, so duplicates collapse; matches are copied to
            // a list first so removal does not change the collection while it is being enumerated.
            var pathSet = new HashSet<string>(filePaths, StringComparer.OrdinalIgnoreCase);
            var itemsToRemove = FileItems.Where(f => pathSet.Contains(f.FullPath)).ToList();
            
            foreach (var item in itemsToRemove)
            {
                FileItems.Remove(item);
            }
        }

        /// <summary>
        /// 指定されたファイル/フォルダのアイコンを読み込む
        /// </summary>
        public void LoadIconForItem(FileItem item)
        {
            // Dispatcher.Invoke runs the lookup on the UI thread and blocks the caller until it
            // finishes; a call already on the UI thread runs it directly.
            if (item == null) 
            {
                return;
            }
            
            try
            {
                // UIスレッドで実行してアイコンを確実に表示
                Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        System.Windows.Media.ImageSource? icon = item.IsDirectory 
                            ? SystemIconHelper.GetDirectoryIcon(item.FullPath) 
                            : SystemIconHelper.GetFileIcon(item.FullPath);
                        
                        if (icon != null)
                        {
                            item.Icon = icon;
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Warn($"Error loading icon for {item.FullPath}: {ex.Message}", ex);
                    }
                });
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error in LoadIconForItem: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 指定されたファイルのGPS情報を非同期で確認
        /// </summary>
        public async Task LoadGpsInfoForItemAsync(FileItem item)
        {
            // Folders and unsupported extensions return at once; the check runs on the thread pool
            // and only ever sets HasGpsInfo to true, never back to false.
            if (item == null || item.IsDirectory) return;
            if (!ExifGpsChecker.IsSupportedMediaExtension(item.FullPath)) return;

            try
            {
                var hasGps = await Task.Run(() => ExifGpsChecker.HasGpsInfo(item.FullPath));
                if (hasGps)
                {
                    item.HasGpsInfo = true;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error in LoadGpsInfoForItemAsync: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 新規ファイル/フォルダをFileItemCollectionに追加して適切な位置にソート挿入
        /// </summary>
        public FileItem? AddFileItemFromPath(string filePath)
        {
            // Returns the added item, or null when the path could not be turned into one.
            var newItem = CreateFileItemFromPath(filePath);
            if (newItem != null)
            {
                AddFileItemWithSort(newItem);
            }
            return newItem;
        }

        /// <summary>
        /// 複数の新規ファイル/フォルダを一括追加
        /// </summary>
        public List<FileItem> AddFileItemsFromPaths(IEnumerable<string> filePaths)
        {
            // Each path is inserted in sort order one at a time; paths that give null are left out
            // of the returned list.
            var addedItems = new List<FileItem>();
            
            foreach (var filePath in filePaths)
            {
                var item = AddFileItemFromPath(filePath);
                if (item != null)
                {
                    addedItems.Add(item);
                }
            }
            
            return addedItems;
        }

        #endregion

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged on whatever thread calls it.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        
        /// <summary>
        /// リソースのクリーンアップ
        /// </summary>
        public void Dispose()
        {
            // Cancels the current load's background work and drops the source; a second call finds
            // null and does nothing.
            try
            {
                _gpsLoadingCancellation?.Cancel();
                _gpsLoadingCancellation?.Dispose();
                _gpsLoadingCancellation = null;
                
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error disposing MainViewModel: {ex.Message}", ex);
            }
        }

    }
}
