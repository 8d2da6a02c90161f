/*
 * Builds the file list's item and panel templates, reads the view-mode and icon-size choices from
 * the XML settings file, and switches the window between a split layout and a map-only layout. The
 * layout handlers find their grids through the named controls (ExplorerTree's parent Grid and that
 * grid's visual parent, FileListView's parent Grid, and MapPanel). They then resize fixed column
 * and row indexes and show or collapse the panels and GridSplitters. The full-screen handler reads
 * DetailsMenuItem's check state to decide whether the details column stays open.
 * UpdateSplitViewMenuState works the other way: it derives the menu check marks from the current
 * visibilities, so the menu matches whatever either handler last did.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MapPhotoExplorer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds one item template in code for the icon modes. ExtraLargeIcon maps to 256,
        /// LargeIcon to 96, MediumIcon to 48 and SmallIcon to 32, and any other mode, Details
        /// included, falls back to 48. For LargeIcon the item is 136 wide, the image square is 96
        /// by 96 and the play circle is max(14, 33.6) = 33.6.
        /// </summary>
        private DataTemplate CreateIconViewTemplate(ViewMode viewMode)
        {
            // 表示モードに応じたアイコンサイズとアイテムサイズを設定
            double iconSize;
            switch (viewMode)
            {
                case ViewMode.ExtraLargeIcon:
                    iconSize = 256;
                    break;
                case ViewMode.LargeIcon:
                    iconSize = 96;
                    break;
                case ViewMode.MediumIcon:
                    iconSize = 48;
                    break;
                case ViewMode.SmallIcon:
                    iconSize = 32;
                    break;
                default:
                    iconSize = 48;
                    break;
            }
            // The item is 40 wider than the icon, so the name text below can be wider than the
            // image; the height value is only used for the square image area.
            var itemWidth = iconSize + 40;
            var itemHeight = iconSize;

            var template = new DataTemplate();

            var stackPanel = new FrameworkElementFactory(typeof(StackPanel));
            stackPanel.SetValue(StackPanel.OrientationProperty, Orientation.Vertical);
            stackPanel.SetValue(FrameworkElement.WidthProperty, itemWidth);
            stackPanel.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 4, 4, 8));
            stackPanel.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);

            var image = new FrameworkElementFactory(typeof(Image));
            // DisplayImage, IsVideo, LocalizedName and TextOpacity are all bound on each item's
            // data context, so the bound objects must expose these property names.
            image.SetBinding(Image.SourceProperty, new Binding("DisplayImage"));
            image.SetValue(FrameworkElement.WidthProperty, itemHeight);
            image.SetValue(FrameworkElement.HeightProperty, itemHeight);
            // Uniform keeps the picture's aspect ratio inside the square, leaving empty bands on
            // the shorter side.
            image.SetValue(Image.StretchProperty, Stretch.Uniform);
            image.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);

            // コンテナを Grid にして画像の上に再生マークを重ねる
            var grid = new FrameworkElementFactory(typeof(Grid));
            // The Grid has exactly the image's size, so the centered overlay lands on the centre
            // of the square.
            grid.SetValue(FrameworkElement.WidthProperty, itemHeight);
            grid.SetValue(FrameworkElement.HeightProperty, itemHeight);
            grid.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 4));
            grid.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            grid.AppendChild(image);

            // 半透明の丸背景に白い▶を TextBlock で表示
            var playButtonSize = Math.Max(14, iconSize * 0.35);
            // The circle is 35% of the icon size with a floor of 14. SmallIcon gives 32 * 0.35 =
            // 11.2, which is raised to 14. A corner radius of half the size turns the Border into
            // a circle.
            var playBorder = new FrameworkElementFactory(typeof(Border));
            playBorder.SetValue(FrameworkElement.WidthProperty, playButtonSize);
            playBorder.SetValue(FrameworkElement.HeightProperty, playButtonSize);
            playBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(playButtonSize / 2));
            // Alpha 102 of 255 makes the black backing about 40% opaque, so the thumbnail stays
            // visible through it.
            playBorder.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(102, 0, 0, 0)));
            playBorder.SetValue(Border.BorderBrushProperty, Brushes.White);
            // The ring is 6% of the circle with a minimum of 1: 2.016 at LargeIcon, and 0.84
            // raised to 1 at SmallIcon.
            playBorder.SetValue(Border.BorderThicknessProperty, new Thickness(Math.Max(1, playButtonSize * 0.06)));
            playBorder.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            playBorder.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // Turning off hit testing lets clicks on the overlay reach the item underneath as if
            // the overlay were not there.
            playBorder.SetValue(UIElement.IsHitTestVisibleProperty, false);
            // BooleanToVisibilityConverter maps true to Visible and false to Collapsed, so the
            // overlay appears only for items whose IsVideo is true.
            playBorder.SetBinding(UIElement.VisibilityProperty, new Binding("IsVideo") { Converter = new BooleanToVisibilityConverter() });

            var playGlyph = new FrameworkElementFactory(typeof(TextBlock));
            playGlyph.SetValue(TextBlock.TextProperty, "▶");
            playGlyph.SetValue(TextBlock.ForegroundProperty, Brushes.White);
            // The glyph's font size is half the circle, and the left margin of 8% of the circle
            // shifts it slightly right inside the ring.
            playGlyph.SetValue(TextBlock.FontSizeProperty, playButtonSize * 0.5);
            playGlyph.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            playGlyph.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            playGlyph.SetValue(FrameworkElement.MarginProperty, new Thickness(playButtonSize * 0.08, 0, 0, 0));
            playBorder.AppendChild(playGlyph);
            grid.AppendChild(playBorder);

            var nameText = new FrameworkElementFactory(typeof(TextBlock));
            nameText.SetBinding(TextBlock.TextProperty, new Binding("LocalizedName"));
            nameText.SetBinding(UIElement.OpacityProperty, new Binding("TextOpacity"));
            nameText.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            nameText.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
            nameText.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            // MaxWidth is the item width minus 8, so at MediumIcon (item width 88) the name wraps
            // within 80.
            nameText.SetValue(FrameworkElement.MaxWidthProperty, itemWidth - 8);
            nameText.SetValue(TextBlock.FontSizeProperty, 11.0);
            // Wrapped names are capped at a height of 32; text past that is cut at a character and
            // ends in an ellipsis.
            nameText.SetValue(FrameworkElement.MaxHeightProperty, 32.0);
            nameText.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);

            stackPanel.AppendChild(grid);
            stackPanel.AppendChild(nameText);
            // The StackPanel is the root, so each item renders the image grid above its name.
            template.VisualTree = stackPanel;
            return template;
        }

        /// <summary>
        /// A horizontal WrapPanel fills rows from left to right and starts a new row when the next
        /// item no longer fits the width.
        /// </summary>
        private ItemsPanelTemplate CreateWrapPanelTemplate()
        {
            const string templateXaml =
                "<ItemsPanelTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
                "  <WrapPanel Orientation=\"Horizontal\" />" +
                "</ItemsPanelTemplate>";
            // XamlReader.Parse needs the presentation xmlns on the root to resolve
            // ItemsPanelTemplate and WrapPanel; without it parsing throws.
            return (ItemsPanelTemplate)System.Windows.Markup.XamlReader.Parse(templateXaml);
        }

        /// <summary>
        /// Vertical VirtualizingStackPanel template for the list layout; it can create containers
        /// only for rows in view instead of for every item.
        /// </summary>
        private ItemsPanelTemplate CreateDefaultStackPanelTemplate()
        {
            const string templateXaml =
                "<ItemsPanelTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
                "  <VirtualizingStackPanel Orientation=\"Vertical\" />" +
                "</ItemsPanelTemplate>";
            return (ItemsPanelTemplate)System.Windows.Markup.XamlReader.Parse(templateXaml);
        }

        // アイコンサイズ設定をXMLから読み込み
        private IconSize LoadIconSizeSetting()
        {
            // Every call reloads the settings file, so the value reflects the file on disk at the
            // time of the call.
            try
            {
                if (string.IsNullOrEmpty(settingFile) || !File.Exists(settingFile))
                    return IconSize.Medium; // デフォルトはMedium

                var settingDoc = new System.Xml.XmlDocument();
                settingDoc.Load(settingFile);

                // The XPath "//IconSize" takes the first IconSize element at any depth, not just
                // one under the root.
                var node = settingDoc.SelectSingleNode("//IconSize");
                // Enum.TryParse accepts a member name or a numeric string. Empty or unparsable
                // text falls through to the Medium default below, as does a missing file, an empty
                // path, or any load exception, which is logged.
                if (node != null && Enum.TryParse<IconSize>(node.InnerText, out var size))
                {
                    return size;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error loading icon size setting: {ex.Message}", ex);
            }

            return IconSize.Medium; // デフォルト
        }

        // 表示モード設定をXMLから読み込み
        private ViewMode LoadViewModeSetting()
        {
            try
            {
                // Same pattern as LoadIconSizeSetting, but the fallback for a missing file,
                // missing node, bad text or exception is Details.
                if (string.IsNullOrEmpty(settingFile) || !File.Exists(settingFile))
                    return ViewMode.Details; // デフォルトは詳細表示

                var settingDoc = new System.Xml.XmlDocument();
                settingDoc.Load(settingFile);

                var node = settingDoc.SelectSingleNode("//ViewMode");
                if (node != null && Enum.TryParse<ViewMode>(node.InnerText, out var mode))
                {
                    return mode;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error loading view mode setting: {ex.Message}", ex);
            }

            return ViewMode.Details; // デフォルト
        }

        /// <summary>
        /// Always returns a document that has a root element, so callers can append under
        /// DocumentElement. A null or empty settingFile makes File.Exists return false, which leads
        /// to a fresh document with a Settings root. A read or parse error is logged and a new
        /// Settings root is appended instead.
        /// </summary>
        private System.Xml.XmlDocument LoadOrCreateSettingsDocument()
        {
            var doc = new System.Xml.XmlDocument();
            if (File.Exists(settingFile))
            {
                try
                {
                    doc.Load(settingFile);
                    // This guard covers a document that loads without a root element.
                    if (doc.DocumentElement == null)
                    {
                        var root = doc.CreateElement("Settings");
                        doc.AppendChild(root);
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Warn($"Settings XML read error, creating new: {ex.Message}", ex);
                    var root = doc.CreateElement("Settings");
                    doc.AppendChild(root);
                }
            }
            else
            {
                var root = doc.CreateElement("Settings");
                doc.AppendChild(root);
            }
            return doc;
        }

        // エクスプローラ分割表示/マップ全画面表示切り替えメソッド
        private void SplitViewButton_Click(object sender, RoutedEventArgs e)
        {
            // コンテキストメニューを表示
            try
            {
                // The menu is opened in code on a normal click. PlacementTarget ties it to the
                // button, and MousePoint puts it at the pointer.
                var button = sender as Button;
                if (button?.ContextMenu != null)
                {
                    button.ContextMenu.PlacementTarget = button;
                    button.ContextMenu.Placement = PlacementMode.MousePoint;
                    button.ContextMenu.IsOpen = true;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error opening split view menu: {ex.Message}", ex);
            }
        }

        // コンテキストメニューが開かれたとき
        private void SplitViewButton_ContextMenuOpening(object sender, RoutedEventArgs e)
        {
            // Resyncs the check marks from the current panel visibilities before the menu is
            // shown.
            UpdateSplitViewMenuState();
        }

        // エクスプローラ分割表示メニューが選ばれたとき
        private void SplitViewMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The two layout items are kept mutually exclusive by hand: each handler checks
                // its own item and unchecks the other.
                SplitViewMenuItem.IsChecked = true;
                FullScreenMenuItem.IsChecked = false;

                // ディレクトリツリーを表示
                Grid explorerGrid = ExplorerTree.Parent as Grid;
                // innerGrid is the visual parent of the tree's Grid. The column changes run only
                // when it has more than two columns, and the tree column goes back to 300 with a
                // minimum of 200.
                Grid innerGrid = explorerGrid != null ? VisualTreeHelper.GetParent(explorerGrid) as Grid : null;
                if (innerGrid?.ColumnDefinitions != null && innerGrid.ColumnDefinitions.Count > 2)
                {
                    innerGrid.ColumnDefinitions[0].Width = new GridLength(300);
                    innerGrid.ColumnDefinitions[0].MinWidth = 200;

                    // デフォルトのGridSplitterを表示
                    var leftSplitter = innerGrid.Children.OfType<GridSplitter>()
                        .FirstOrDefault(gs => Grid.GetColumn(gs) == 1);
                    if (leftSplitter != null)
                    {
                        leftSplitter.Visibility = Visibility.Visible;
                    }
                }

                // explorerGridに関連するコントロールを再表示
                if (explorerGrid != null)
                {
                    explorerGrid.Visibility = Visibility.Visible;
                    
                    // explorerGridの中のGridSplitterを表示
                    var explorerSplitter = explorerGrid.Children.OfType<GridSplitter>().FirstOrDefault();
                    if (explorerSplitter != null)
                    {
                        explorerSplitter.Visibility = Visibility.Visible;
                    }
                    
                    // explorerGridの中のTreeViewPreviewImage.Parentを表示
                    var treeViewPreviewBorder = explorerGrid.Children.OfType<Border>()
                        .FirstOrDefault(b => b.Child is Grid && ((Grid)b.Child).Children.Contains(TreeViewPreviewImage));
                    if (treeViewPreviewBorder != null)
                    {
                        // Index 2 assumes explorerGrid has at least three rows. With fewer, the
                        // index throws, the catch logs it, and the file list, map column and
                        // button image steps below are skipped.
                        explorerGrid.RowDefinitions[2].Height = new GridLength(200);
                        treeViewPreviewBorder.Visibility = Visibility.Visible;
                    }
                }

                // ファイル一覧を表示
                Grid fileListGrid = FileListView.Parent as Grid;
                if (fileListGrid?.RowDefinitions != null && fileListGrid.RowDefinitions.Count > 2)
                {
                    // Rows 0 and 2 share the star space 4:6. With no other star rows, row 0 gets
                    // 40% of the leftover height and row 2 gets 60%.
                    fileListGrid.RowDefinitions[0].Height = new GridLength(4, GridUnitType.Star);

                    // デフォルトのGridSplitterを表示
                    var topSplitter = fileListGrid.Children.OfType<GridSplitter>()
                        .FirstOrDefault(gs => Grid.GetRow(gs) == 1);
                    if (topSplitter != null)
                    {
                        topSplitter.Visibility = Visibility.Visible;
                    }

                    // 詳細表示/アイコン表示のFileListView部分を高さ変更
                    fileListGrid.RowDefinitions[2].Height = new GridLength(6, GridUnitType.Star);
                }

                // FileListViewは常に表示状態にする
                FileListView.Visibility = Visibility.Visible;

                // マップ表示領域を調整
                var outerGrid = MapPanel;
                // MapPanel column 2 goes to 250 with a minimum of 200. Unlike the full-screen
                // handler, this branch does not check DetailsMenuItem and leaves DetailsPanel's
                // visibility as it is.
                if (outerGrid?.ColumnDefinitions != null && outerGrid.ColumnDefinitions.Count > 2)
                {
                    // 3列目の幅を既定のサイズに戻す
                    outerGrid.ColumnDefinitions[2].Width = new GridLength(250);
                    outerGrid.ColumnDefinitions[2].MinWidth = 200;

                    // デフォルトのGridSplitterを表示
                    var rightSplitter = outerGrid.Children.OfType<GridSplitter>().FirstOrDefault();
                    if (rightSplitter != null)
                    {
                        rightSplitter.Visibility = Visibility.Visible;
                    }
                }

                // ボタン画像を切り替え（get resources）
                var uri = new Uri("pack://application:,,,/Resources/4ペイン.bmp");
                BitmapImage splitViewImage = new BitmapImage(uri);
                SplitViewButtonImage.Source = splitViewImage;
                // ViewButton is enabled here and disabled by the full-screen handler, so it is
                // usable only while the file list is shown.
                ViewButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error enabling split view: {ex.Message}", ex);
            }
        }

        // マップ全画面が選ばれたとき
        private void FullScreenMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                FullScreenMenuItem.IsChecked = true;
                SplitViewMenuItem.IsChecked = false;

                // ディレクトリツリーとプレビュー画面を非表示にする
                Grid explorerGrid = ExplorerTree.Parent as Grid;
                // The grids are found the same way as in SplitViewMenuItem_Click, so both handlers
                // act on the same columns and rows.
                Grid innerGrid = explorerGrid != null ? VisualTreeHelper.GetParent(explorerGrid) as Grid : null;
                if (innerGrid?.ColumnDefinitions != null && innerGrid.ColumnDefinitions.Count > 2)
                {
                    innerGrid.ColumnDefinitions[0].Width = new GridLength(0);
                    // MinWidth must drop to 0 as well; a MinWidth of 200 left from the split
                    // layout would override the 0 width and keep the column 200 wide.
                    innerGrid.ColumnDefinitions[0].MinWidth = 0;

                    // デフォルトのGridSplitterを非表示
                    var leftSplitter = innerGrid.Children.OfType<GridSplitter>()
                        .FirstOrDefault(gs => Grid.GetColumn(gs) == 1);
                    if (leftSplitter != null)
                    {
                        leftSplitter.Visibility = Visibility.Collapsed;
                    }
                }

                // explorerGridに関連するコントロールを非表示
                if (explorerGrid != null)
                {
                    explorerGrid.Visibility = Visibility.Collapsed;
                }


                // ファイル一覧を非表示にする
                Grid fileListGrid = FileListView.Parent as Grid;
                if (fileListGrid?.RowDefinitions != null && fileListGrid.RowDefinitions.Count > 2)
                {
                    // Row 0 is set to zero height while row 2 becomes 1*, so row 2 takes all the
                    // remaining star height.
                    fileListGrid.RowDefinitions[0].Height = new GridLength(0);

                    // デフォルトのGridSplitterを非表示
                    var topSplitter = fileListGrid.Children.OfType<GridSplitter>()
                        .FirstOrDefault(gs => Grid.GetRow(gs) == 1);
                    if (topSplitter != null)
                    {
                        topSplitter.Visibility = Visibility.Collapsed;
                    }

                    // 詳細表示/アイコン表示のFileListView部分を非表示にする
                    fileListGrid.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
                }
                FileListView.Visibility = Visibility.Collapsed;

                // マップ表示領域を調整
                var outerGrid = MapPanel;
                if (outerGrid?.ColumnDefinitions != null && outerGrid.ColumnDefinitions.Count > 2)
                {
                    // 詳細パネルが表示されているかチェック
                    if (DetailsMenuItem != null && DetailsMenuItem.IsChecked)
                    {
                        // 詳細パネルが表示されている場合は、マップと詳細パネルを表示
                        outerGrid.ColumnDefinitions[2].Width = new GridLength(350);
                        outerGrid.ColumnDefinitions[2].MinWidth = 250;

                        // GridSplitterを表示
                        var splitter = outerGrid.Children.OfType<GridSplitter>().FirstOrDefault();
                        if (splitter != null)
                        {
                            splitter.Visibility = Visibility.Visible;
                        }

                        // 詳細パネルを表示
                        DetailsPanel.Visibility = Visibility.Visible;
                        DetailsPanelSplitter.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        // 詳細パネルが非表示の場合は、マップのみ表示
                        outerGrid.ColumnDefinitions[2].Width = new GridLength(0);
                        // Both Width and MinWidth are zeroed so the details column fully closes
                        // and the map gets the whole width.
                        outerGrid.ColumnDefinitions[2].MinWidth = 0;

                        // デフォルトのGridSplitterを非表示
                        var rightSplitter = outerGrid.Children.OfType<GridSplitter>().FirstOrDefault();
                        if (rightSplitter != null)
                        {
                            rightSplitter.Visibility = Visibility.Collapsed;
                        }

                        // 詳細パネルを非表示
                        DetailsPanel.Visibility = Visibility.Collapsed;
                        DetailsPanelSplitter.Visibility = Visibility.Collapsed;
                    }
                }

                // ボタン画像を切り替え（get resources）
                var uri = new Uri("pack://application:,,,/Resources/1ペイン.bmp");
                BitmapImage fullScreenImage = new BitmapImage(uri);
                SplitViewButtonImage.Source = fullScreenImage;
                // ViewButton is disabled while the file list is collapsed; SplitViewMenuItem_Click
                // re-enables it.
                ViewButton.IsEnabled = false;
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error enabling full screen: {ex.Message}", ex);
            }
        }

        // メニュー状態を更新するヘルパーメソッド
        private void UpdateSplitViewMenuState()
        {
            try
            {
                // explorerGrid.VisibilityがVisibleの場合は4ペイン、それ以外は1ペイン
                var explorerGrid = ExplorerTree.Parent as Grid;
                // The split item is checked only when both the tree's Grid and FileListView are
                // Visible. A Hidden or Collapsed state, or a missing parent Grid, checks the
                // full-screen item instead.
                if (explorerGrid != null &&
                    explorerGrid.Visibility == Visibility.Visible &&
                    FileListView.Visibility == Visibility.Visible)
                {
                    SplitViewMenuItem.IsChecked = true;
                    FullScreenMenuItem.IsChecked = false;
                }
                else
                {
                    SplitViewMenuItem.IsChecked = false;
                    FullScreenMenuItem.IsChecked = true;
                }

                // 詳細パネルの状態を確認
                var detailsVisible = DetailsPanel.Visibility == Visibility.Visible;
                // DetailsMenuItem follows DetailsPanel's visibility, so a change made through
                // DetailsButton also shows up in the menu.
                DetailsMenuItem.IsChecked = detailsVisible;
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error updating split view menu state: {ex.Message}", ex);
            }
        }

        // 詳細パネル表示/非表示メニューが選ばれたとき
        private void DetailsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var menuItem = sender as MenuItem;
                if (menuItem == null) return;

                // マップ表示画像の列定義を取得
                var mapGrid = MapPanel;

                // Acts on the item's IsChecked value as it stands when Click runs: true opens the
                // panel, false closes it.
                if (menuItem.IsChecked)
                {
                    // 表示する
                    DetailsPanel.Visibility = Visibility.Visible;
                    DetailsPanelSplitter.Visibility = Visibility.Visible;

                    // マップ表示領域を調整
                    if (mapGrid?.ColumnDefinitions != null && mapGrid.ColumnDefinitions.Count > 2)
                    {
                        // Opening uses the same 350 width and 250 minimum as the full-screen
                        // handler's details branch.
                        mapGrid.ColumnDefinitions[2].Width = new GridLength(350);
                        mapGrid.ColumnDefinitions[2].MinWidth = 250;

                        // GridSplitterを表示
                        var splitter = mapGrid.Children.OfType<GridSplitter>().FirstOrDefault();
                        if (splitter != null)
                        {
                            splitter.Visibility = Visibility.Visible;
                        }
                    }

                    // 選択中のファイルの詳細情報を表示
                    RefreshDetailsPanelForSelectedFile();
                }
                else
                {
                    // 表示しない
                    DetailsPanel.Visibility = Visibility.Collapsed;
                    DetailsPanelSplitter.Visibility = Visibility.Collapsed;

                    // マップ表示領域を調整
                    if (mapGrid?.ColumnDefinitions != null && mapGrid.ColumnDefinitions.Count > 2)
                    {
                        // 詳細パネルの枠を非表示にする
                        mapGrid.ColumnDefinitions[2].Width = new GridLength(0);
                        // MinWidth is zeroed along with Width; otherwise the 250 minimum set when
                        // opening would keep the column visible.
                        mapGrid.ColumnDefinitions[2].MinWidth = 0;

                        // デフォルトのGridSplitterを非表示
                        var splitter = mapGrid.Children.OfType<GridSplitter>().FirstOrDefault();
                        if (splitter != null)
                        {
                            splitter.Visibility = Visibility.Collapsed;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error toggling details panel: {ex.Message}", ex);
            }
        }

        // 詳細ボタンが押されたとき
        private void DetailsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var btn = sender as ToggleButton;
                if (btn == null) return;

                // ToggleButton.IsChecked is nullable, so only true shows the panel; false and the
                // indeterminate null both hide it. Unlike DetailsMenuItem_Click, this path changes
                // only the panel and splitter visibility, not MapPanel's column 2 or its
                // GridSplitter.
                if (btn.IsChecked == true)
                {
                    // 表示する
                    DetailsPanel.Visibility = Visibility.Visible;
                    DetailsPanelSplitter.Visibility = Visibility.Visible;

                    // 選択中のファイルの詳細情報を表示
                    RefreshDetailsPanelForSelectedFile();
                }
                else
                {
                    // 表示しない
                    DetailsPanel.Visibility = Visibility.Collapsed;
                    DetailsPanelSplitter.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error toggling details panel: {ex.Message}", ex);
            }
        }
    }
}
