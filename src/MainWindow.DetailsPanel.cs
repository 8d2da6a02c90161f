/*
 * Fills the main window's details pane with one photo's metadata.
 * RefreshDetailsPanelForSelectedFile takes _currentSelectedFileName, looks up its GpsData in
 * _gpsDataCache and builds label/value dictionaries with BuildExifDataFromGpsData and
 * BuildFileInfoFromGpsData. It then picks an address from _locationCache, using a prefix chosen by
 * _currentMapType, and hands everything to UpdateDetailsPanel. UpdateDetailsPanel rebuilds the
 * EXIF and location grids and sets the file-date boxes on the UI thread through Dispatcher.Invoke.
 * Rows appear in the order the dictionaries enumerate their entries, and each section is collapsed
 * when it has nothing to show.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using MetadataExtractor;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Web.WebView2.Core;
using Window = System.Windows.Window;

namespace MapPhotoExplorer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Only exifData is required. A null or empty fileInfoData hides the file-info section. A null
    /// or empty locationData hides the location section, and locationHeader is only shown when
    /// locationData has entries. Each call discards every grid row built by the previous call.
    /// </summary>
    public void UpdateDetailsPanel(Dictionary<string, string> exifData, Dictionary<string, string>? fileInfoData = null, string? locationHeader = null, Dictionary<string, string>? locationData = null)
    {
        // An exception that reaches the catch below is logged as a warning and not rethrown, so
        // the panel keeps whatever state it had reached.
        try
        {
             // Invoke runs the delegate synchronously on the UI thread, so background callers can
             // use this method and the panel is already updated when it returns. On the UI thread
             // itself the delegate simply runs inline.
             Dispatcher.Invoke(new Action(() =>
            {
                // "FileName" is a reserved key: it goes into the heading above the table, never
                // into a grid row. Without it the heading border is collapsed.
                if (exifData.ContainsKey("FileName"))
                {
                    // 複数選択時はマーカー番号付きファイル名を表示
                    var fileName = exifData["FileName"];
                    // With several files selected the name gets the circled marker number of its
                    // row; if no item has a matching Name, or two items share a name, the first
                    // match or the plain name is used.
                    if (FileListView.SelectedItems.Count > 1)
                    {
                        // Cast assumes every selected item is a FileItem; an item of any other
                        // type would throw InvalidCastException here.
                        var selectedFilesList = FileListView.SelectedItems.Cast<FileItem>().ToList();
                        var selectionIndex = selectedFilesList.FindIndex(item => item.Name == fileName);
                        if (selectionIndex >= 0)
                        {
                            // The row's own marker number, as the list and the map show it
                            // (only selected photos with a position are numbered).
                            var circleNumber = selectedFilesList[selectionIndex].MarkerNumber;
                            // The marker is prefixed with no separator, so a marker "②" and a file
                            // "IMG_0001.jpg" show as "②IMG_0001.jpg".
                            DetailsPanelFileName.Text = circleNumber + fileName;
                        }
                        else
                        {
                            DetailsPanelFileName.Text = fileName;
                        }
                    }
                    else
                    {
                        DetailsPanelFileName.Text = fileName;
                    }
                    DetailsPanelFileNameBorder.Visibility = Visibility.Visible;
                }
                else
                {
                    DetailsPanelFileNameBorder.Visibility = Visibility.Collapsed;
                }
                
                // 詳細情報エリアを表示
                DetailsPanelNoInfo.Visibility = Visibility.Collapsed;
                // The EXIF header and table are made visible on every call, so a dictionary
                // holding only FileName leaves an empty table on screen.
                DetailsPanelExifHeader.Visibility = Visibility.Visible;
                DetailsPanelExifTable.Visibility = Visibility.Visible;
                
                // The copy button is turned on here but never hidden by this method.
                CopyDetailsButton.Visibility = Visibility.Visible; // Ensure visible if panel updated
                
                // グリッドをクリアしてEXIF情報を表示（FileNameは除く）
                ExifInfoGrid.Children.Clear();
                // Row and column definitions are cleared along with the children because both are
                // added again below. Without this, each call would stack two more columns and keep
                // every old row.
                ExifInfoGrid.RowDefinitions.Clear();
                ExifInfoGrid.ColumnDefinitions.Clear();
                
                // 列定義（ラベル列とValue列）
                ExifInfoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
                // The Auto column takes the width of the widest label. The Star column gets the
                // remaining width, so long values wrap instead of widening the pane.
                ExifInfoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                
                // row counts only entries that get a row, so rows stay contiguous from 0 even
                // though FileName is skipped. The variable is reused for the location grid further
                // down.
                int row = 0;
                foreach (var kvp in exifData)
                {
                    if (kvp.Key != "FileName") // FileNameは既に表示済みなのでスキップ
                    {
                        // One Auto-height row per entry, so a wrapped value makes its whole row
                        // taller.
                        ExifInfoGrid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
                        
                        // TextBoxにしてコピー可能にする
                        var labelBox = new TextBox
                        {
                            Text = kvp.Key,
                            Padding = new Thickness(6, 3, 6, 3),
                            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#666666")),
                            VerticalAlignment = VerticalAlignment.Center,
                            IsReadOnly = true,
                            BorderThickness = new Thickness(0),
                            Background = System.Windows.Media.Brushes.Transparent,
                            TextWrapping = TextWrapping.Wrap,
                            Cursor = System.Windows.Input.Cursors.Arrow
                        };
                        
                        // The label cell draws all four sides of its border. The value cell below
                        // omits its left side (0,1,1,1), so the two cells share a single vertical
                        // line.
                        var labelBorder = new System.Windows.Controls.Border
                        {
                            Child = labelBox,
                            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DDDDDD")),
                            BorderThickness = new System.Windows.Thickness(1),
                            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F9F9F9"))
                        };
                        
                        // ラベルにツールチップを設定（タグ名を表示）
                        switch (kvp.Key)
                        {
                            // Each case pairs a Japanese label with its English counterpart, so
                            // the tooltip appears for either spelling. A key that matches no case,
                            // including any newly added label, gets no tooltip. The tooltip is set
                            // on the Border, so it shows when hovering anywhere in the label cell.
                            case "タイトル":
                            case "Title":
                                labelBorder.ToolTip = "ExifTag.ImageDescription";
                                break;
                            case "緯度":
                            case "Latitude":
                                labelBorder.ToolTip = "ExifTag.GPSLatitude / GPSLatitudeRef";
                                break;
                            case "経度":
                            case "Longitude":
                                labelBorder.ToolTip = "ExifTag.GPSLongitude / GPSLongitudeRef";
                                break;
                            case "高度":
                            case "Altitude":
                                labelBorder.ToolTip = "ExifTag.GPSAltitude / GPSAltitudeRef";
                                break;
                            case "撮影日時":
                            case "Date Taken":
                                labelBorder.ToolTip = "ExifTag.DateTime";
                                break;
                            case "原画像データ生成日時":
                            case "Original Date":
                                labelBorder.ToolTip = "ExifTag.DateTimeOriginal";
                                break;
                            case "デジタルデータ作成日時":
                            case "Digitized Date":
                                labelBorder.ToolTip = "ExifTag.DateTimeDigitized";
                                break;
                            case "撮影方位基準":
                            case "Direction Reference":
                                labelBorder.ToolTip = "ExifTag.GPSImgDirectionRef";
                                break;
                            case "撮影方向":
                            case "Direction":
                                labelBorder.ToolTip = "ExifTag.GPSImgDirection";
                                break;
                            case "測地系":
                            case "Geodetic System":
                                labelBorder.ToolTip = "ExifTag.GPSMapDatum";
                                break;
                            case "メーカー":
                            case "Maker":
                                labelBorder.ToolTip = "ExifTag.Make";
                                break;
                            case "Model":
                            case "機種名":
                                labelBorder.ToolTip = "ExifTag.Model";
                                break;
                            case "Lens Maker":
                            case "レンズメーカー":
                                labelBorder.ToolTip = "ExifTag.LensMake";
                                break;
                            case "Lens Model":
                            case "レンズモデル":
                                labelBorder.ToolTip = "ExifTag.LensModel";
                                break;
                            case "Software":
                            case "ソフトウェア":
                                labelBorder.ToolTip = "ExifTag.Software";
                                break;
                            case "Shutter Speed":
                            case "シャッター速度":
                                labelBorder.ToolTip = "ExifTag.ExposureTime";
                                break;
                            case "Aperture":
                            case "絞り値":
                                labelBorder.ToolTip = "ExifTag.FNumber";
                                break;
                            case "ISO感度":
                            case "ISO Speed":
                                labelBorder.ToolTip = "ExifTag.ISOSpeedRatings";
                                break;
                            case "焦点距離":
                            case "Focal Length":
                                labelBorder.ToolTip = "ExifTag.FocalLength";
                                break;
                            case "露出補正":
                            case "Exposure Compensation":
                                labelBorder.ToolTip = "ExifTag.ExposureBiasValue";
                                break;
                            case "測光モード":
                            case "Metering Mode":
                                labelBorder.ToolTip = "ExifTag.MeteringMode";
                                break;
                            case "フラッシュ":
                            case "Flash":
                                labelBorder.ToolTip = "ExifTag.Flash";
                                break;
                            case "ホワイトバランス":
                            case "White Balance":
                                labelBorder.ToolTip = "ExifTag.WhiteBalance";
                                break;
                            case "Image Width":
                            case "画像幅":
                                labelBorder.ToolTip = "ExifTag.PixelXDimension";
                                break;
                            case "画像高さ":
                            case "Image Height":
                                labelBorder.ToolTip = "ExifTag.PixelYDimension";
                                break;
                            case "水平解像度":
                            case "Horizontal Resolution":
                                labelBorder.ToolTip = "ExifTag.XResolution";
                                break;
                            case "垂直解像度":
                            case "Vertical Resolution":
                                labelBorder.ToolTip = "ExifTag.YResolution";
                                break;
                            case "Color Space":
                            case "色空間":
                                labelBorder.ToolTip = "ExifTag.ColorSpace";
                                break;
                            case "Copyright":
                            case "著作権":
                                labelBorder.ToolTip = "ExifTag.Copyright";
                                break;
                            case "Artist":
                            case "作成者":
                                labelBorder.ToolTip = "ExifTag.Artist";
                                break;
                            case "GPS速度":
                            case "GPS Speed":
                                labelBorder.ToolTip = "ExifTag.GPSSpeed / GPSSpeedRef";
                                break;
                            case "GPS Track":
                            case "GPS進行方向":
                                labelBorder.ToolTip = "ExifTag.GPSTrack";
                                break;
                            // Only the Japanese label has a tooltip here.
                            case "GPS進行方向基準":
                                labelBorder.ToolTip = "ExifTag.GPSTrackRef";
                                break;
                        }
                        
                        // Placement comes from the attached Row and Column values, not from the
                        // order children are added, so label and value can be added in either
                        // order.
                        Grid.SetRow(labelBorder, row);
                        Grid.SetColumn(labelBorder, 0);
                        ExifInfoGrid.Children.Add(labelBorder);
                        
                        // TextBoxにしてコピー可能にする
                        var valueBox = new TextBox
                        {
                            Text = kvp.Value,
                            Padding = new Thickness(6, 3, 6, 3),
                            TextWrapping = TextWrapping.Wrap,
                            VerticalAlignment = VerticalAlignment.Center,
                            IsReadOnly = true,
                            BorderThickness = new Thickness(0),
                            Background = System.Windows.Media.Brushes.Transparent,
                            Cursor = System.Windows.Input.Cursors.Arrow
                        };
                        
                        // The value cell has no background, unlike the label cell's grey fill,
                        // which tells the columns apart.
                        var valueBorder = new System.Windows.Controls.Border
                        {
                            Child = valueBox,
                            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DDDDDD")),
                            BorderThickness = new System.Windows.Thickness(0, 1, 1, 1)
                        };
                        
                        Grid.SetRow(valueBorder, row);
                        Grid.SetColumn(valueBorder, 1);
                        ExifInfoGrid.Children.Add(valueBorder);
                        
                        // row only advances after both cells are placed, so both share the same
                        // index.
                        row++;
                    }
                }
                
                // Only two known keys are read from fileInfoData, and they are copied into fixed
                // text boxes; any other entries are ignored. A key that is absent leaves that
                // box's earlier text unchanged.
                if (fileInfoData != null && fileInfoData.Count > 0)
                {
                    // ファイル情報ヘッダーとテーブルを表示
                    DetailsPanelFileInfoHeader.Visibility = Visibility.Visible;
                    DetailsPanelFileInfoTable.Visibility = Visibility.Visible;
                    SaveFileInfoButton.Visibility = Visibility.Visible;
                    
                    // These keys must be the same LocalizationHelper.UI strings that
                    // BuildFileInfoFromGpsData uses, or the boxes are never filled.
                    if (fileInfoData.ContainsKey(LocalizationHelper.UI.CreationDate))
                    {
                        FileCreationTimeTextBox.Text = fileInfoData[LocalizationHelper.UI.CreationDate];
                    }
                    if (fileInfoData.ContainsKey(LocalizationHelper.UI.ModificationDate))
                    {
                        FileLastWriteTimeTextBox.Text = fileInfoData[LocalizationHelper.UI.ModificationDate];
                    }
                    
                    // 撮影日時ボタンの表示状態を更新（詳細ペインが再描画されたため）
                    UpdateSyncToShootingDateButtonState();
                }
                else
                {
                    // ファイル情報ヘッダーとテーブルを非表示
                    DetailsPanelFileInfoHeader.Visibility = Visibility.Collapsed;
                    DetailsPanelFileInfoTable.Visibility = Visibility.Collapsed;
                    // The save button is tied to the file-info section and disappears with it.
                    SaveFileInfoButton.Visibility = Visibility.Collapsed;
                }
                
                // The location grid is built the same way as the EXIF grid, but without skipping
                // any key and without tooltips.
                if (locationData != null && locationData.Count > 0)
                {
                    // 場所情報エリアを表示
                    DetailsPanelLocationHeader.Text = locationHeader;
                    DetailsPanelLocationHeader.Visibility = Visibility.Visible;
                    DetailsPanelLocationTable.Visibility = Visibility.Visible;
                    
                    // グリッドをクリアして場所情報を表示
                    LocationInfoGrid.Children.Clear();
                    LocationInfoGrid.RowDefinitions.Clear();
                    LocationInfoGrid.ColumnDefinitions.Clear();
                    
                    // 列定義（ラベル列とValue列）
                    LocationInfoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
                    LocationInfoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    
                    // row is reset because the location grid numbers its rows independently of the
                    // EXIF grid.
                    row = 0;
                    foreach (var kvp in locationData)
                    {
                        LocationInfoGrid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
                        
                        // TextBoxにしてコピー可能にする
                        var labelBox = new TextBox
                        {
                            Text = kvp.Key,
                            Padding = new Thickness(6, 3, 6, 3),
                            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#666666")),
                            VerticalAlignment = VerticalAlignment.Center,
                            IsReadOnly = true,
                            BorderThickness = new Thickness(0),
                            Background = System.Windows.Media.Brushes.Transparent,
                            TextWrapping = TextWrapping.Wrap,
                            Cursor = System.Windows.Input.Cursors.Arrow
                        };
                        
                        var labelBorder = new System.Windows.Controls.Border
                        {
                            Child = labelBox,
                            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DDDDDD")),
                            BorderThickness = new System.Windows.Thickness(1),
                            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F9F9F9"))
                        };
                        
                        Grid.SetRow(labelBorder, row);
                        Grid.SetColumn(labelBorder, 0);
                        LocationInfoGrid.Children.Add(labelBorder);
                        
                        // TextBoxにしてコピー可能にする
                        var valueBox = new TextBox
                        {
                            Text = kvp.Value,
                            Padding = new Thickness(6, 3, 6, 3),
                            TextWrapping = TextWrapping.Wrap,
                            VerticalAlignment = VerticalAlignment.Center,
                            IsReadOnly = true,
                            BorderThickness = new Thickness(0),
                            Background = System.Windows.Media.Brushes.Transparent,
                            Cursor = System.Windows.Input.Cursors.Arrow
                        };
                        
                        var valueBorder = new System.Windows.Controls.Border
                        {
                            Child = valueBox,
                            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DDDDDD")),
                            BorderThickness = new System.Windows.Thickness(0, 1, 1, 1)
                        };
                        
                        Grid.SetRow(valueBorder, row);
                        Grid.SetColumn(valueBorder, 1);
                        LocationInfoGrid.Children.Add(valueBorder);
                        
                        row++;
                    }
                }
                else
                {
                    // 場所情報エリアを非表示
                    DetailsPanelLocationHeader.Visibility = Visibility.Collapsed;
                    DetailsPanelLocationTable.Visibility = Visibility.Collapsed;
                }
                
                // 場所情報取得中の表示を非表示
                DetailsPanelLocationLoading.Visibility = Visibility.Collapsed;
            }));
        }
        catch (Exception ex)
        {
            // ex is passed along with its message so the log keeps the stack trace.
            AppLogger.Warn($"Error updating details panel: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Rebuilds the pane from cached data only, without reading the photo file's EXIF again. Any
    /// exception is logged and swallowed.
    /// </summary>
    internal void RefreshDetailsPanelForSelectedFile()
    {
        try
        {
            // While the pane is hidden nothing is updated, so it keeps its earlier content until
            // this runs again with the pane visible.
            if (DetailsPanel.Visibility != Visibility.Visible)
                return;

            // No selection and no cached GpsData both lead to the same "no information" view.
            if (string.IsNullOrEmpty(_currentSelectedFileName))
            {
                ShowNoDetailInfo();
                return;
            }

            // The cache is keyed by file name only, so two files with the same name in different
            // folders would share an entry.
            if (!_gpsDataCache.TryGetValue(_currentSelectedFileName, out var gpsData))
            {
                ShowNoDetailInfo();
                return;
            }

            // fileInfoData may be null when the file is gone, which hides the file-info section.
            var exifDataDict = BuildExifDataFromGpsData(gpsData);
            var fileInfoData = BuildFileInfoFromGpsData(gpsData);

            // The coordinates are formatted with the current culture, so the key only matches
            // entries stored the same way. For example, 35.681236 and 139.767125 give
            // "35.681236,139.767125" when the decimal separator is a dot.
            var cacheKey = $"{gpsData.Latitude},{gpsData.Longitude}";
            string locationHeader = "";
            Dictionary<string, string>? locationData = null;

            // The map type picks both the cache prefix (google_, gsi_ or osm_) and the header
            // text. Any type that starts with neither "Google" nor "Gsi" falls through to the osm_
            // branch.
            if (_currentMapType.StartsWith("Google"))
            {
                // This branch uses a fixed Japanese header and row label, where the other two
                // branches go through LocalizationHelper.
                locationHeader = "Google取得情報";
                // The plain key is tried first. The key with the "_temp" suffix is only consulted
                // when the plain key is absent, and either one fills a single location row.
                if (_locationCache.TryGetValue($"google_{cacheKey}", out var cachedAddr))
                {
                    locationData = new Dictionary<string, string> { { "住所", cachedAddr } };
                    UpdateDetailsPanel(exifDataDict, fileInfoData, locationHeader, locationData);
                }
                else if (_locationCache.TryGetValue($"google_{cacheKey}_temp", out var tempAddr))
                {
                    locationData = new Dictionary<string, string> { { "住所", tempAddr } };
                    UpdateDetailsPanel(exifDataDict, fileInfoData, locationHeader, locationData);
                }
                else
                {
                    // ShowLocationLoading runs after UpdateDetailsPanel, which always collapses
                    // DetailsPanelLocationLoading and, with no location rows, the header too.
                    UpdateDetailsPanel(exifDataDict, fileInfoData, locationHeader);
                    ShowLocationLoading(locationHeader);
                }
            }
            else if (_currentMapType.StartsWith("Gsi"))
            {
                // Same lookup as the Google branch, with the gsi_ prefix and localized texts.
                locationHeader = LocalizationHelper.JpEn("地理院地図取得情報", "GSI Maps Information");
                if (_locationCache.TryGetValue($"gsi_{cacheKey}", out var cachedAddr))
                {
                    locationData = new Dictionary<string, string> { { LocalizationHelper.UI.Location, cachedAddr } };
                    UpdateDetailsPanel(exifDataDict, fileInfoData, locationHeader, locationData);
                }
                else if (_locationCache.TryGetValue($"gsi_{cacheKey}_temp", out var tempAddr))
                {
                    locationData = new Dictionary<string, string> { { LocalizationHelper.UI.Location, tempAddr } };
                    UpdateDetailsPanel(exifDataDict, fileInfoData, locationHeader, locationData);
                }
                else
                {
                    UpdateDetailsPanel(exifDataDict, fileInfoData, locationHeader);
                    ShowLocationLoading(locationHeader);
                }
            }
            else
            {
                // The fallback branch uses the generic address header and the osm_ prefix.
                locationHeader = LocalizationHelper.UI.AddressInfo;
                if (_locationCache.TryGetValue($"osm_{cacheKey}", out var cachedAddr))
                {
                    locationData = new Dictionary<string, string> { { LocalizationHelper.UI.Location, cachedAddr } };
                    UpdateDetailsPanel(exifDataDict, fileInfoData, locationHeader, locationData);
                }
                else if (_locationCache.TryGetValue($"osm_{cacheKey}_temp", out var tempAddr))
                {
                    locationData = new Dictionary<string, string> { { LocalizationHelper.UI.Location, tempAddr } };
                    UpdateDetailsPanel(exifDataDict, fileInfoData, locationHeader, locationData);
                }
                else
                {
                    UpdateDetailsPanel(exifDataDict, fileInfoData, locationHeader);
                    ShowLocationLoading(locationHeader);
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"Error refreshing details panel: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// FileName, Latitude and Longitude are always added, with FileName as "" when null; every
    /// other field is added only when it is non-empty or has a value. Insertion order here decides
    /// the row order in the pane, so the date fields come last.
    /// </summary>
    private Dictionary<string, string> BuildExifDataFromGpsData(GpsData gpsData)
    {
        var dict = new Dictionary<string, string>();
        dict["FileName"] = gpsData.FileName ?? "";
        if (!string.IsNullOrEmpty(gpsData.Title))
            dict[LocalizationHelper.UI.Title] = gpsData.Title;
        // The hemisphere letter replaces the sign. For example, -33.8688 becomes "33.868800 S",
        // and exactly 0 counts as "N". The F6 format uses the current culture's decimal separator.
        dict[LocalizationHelper.UI.Latitude] = $"{Math.Abs(gpsData.Latitude):F6} {(gpsData.Latitude >= 0 ? "N" : "S")}";
        // Same rule for longitude: 151.2093 becomes "151.209300 E" and -0.1278 becomes "0.127800
        // W".
        dict[LocalizationHelper.UI.Longitude] = $"{Math.Abs(gpsData.Longitude):F6} {(gpsData.Longitude >= 0 ? "E" : "W")}";
        if (!string.IsNullOrEmpty(gpsData.Altitude))
            dict[LocalizationHelper.UI.Altitude] = gpsData.Altitude;
        if (!string.IsNullOrEmpty(gpsData.MapDatum))
            dict[LocalizationHelper.UI.MapDatum] = gpsData.MapDatum;
        if (!string.IsNullOrEmpty(gpsData.DirectionRef))
            dict[LocalizationHelper.UI.DirectionRef] = gpsData.DirectionRef;
        // Direction is rounded to two decimals with a degree sign, so 123.456 shows as "123.46°".
        if (gpsData.Direction.HasValue)
            dict[LocalizationHelper.UI.ShootingDirection] = $"{gpsData.Direction.Value:F2}°";
        if (!string.IsNullOrEmpty(gpsData.Make))
            dict[LocalizationHelper.UI.Maker] = gpsData.Make;
        if (!string.IsNullOrEmpty(gpsData.Model))
            dict[LocalizationHelper.UI.ModelName] = gpsData.Model;
        if (!string.IsNullOrEmpty(gpsData.LensMake))
            dict[LocalizationHelper.UI.LensMaker] = gpsData.LensMake;
        if (!string.IsNullOrEmpty(gpsData.LensModel))
            dict[LocalizationHelper.UI.LensModel] = gpsData.LensModel;
        if (!string.IsNullOrEmpty(gpsData.Software))
            dict[LocalizationHelper.UI.Software] = gpsData.Software;
        if (!string.IsNullOrEmpty(gpsData.ShutterSpeed))
            dict[LocalizationHelper.UI.ShutterSpeed] = gpsData.ShutterSpeed;
        if (!string.IsNullOrEmpty(gpsData.Aperture))
            dict[LocalizationHelper.UI.Aperture] = gpsData.Aperture;
        if (!string.IsNullOrEmpty(gpsData.ISO))
            dict[LocalizationHelper.UI.ISOSpeed] = gpsData.ISO;
        if (!string.IsNullOrEmpty(gpsData.FocalLength))
            dict[LocalizationHelper.UI.FocalLength] = gpsData.FocalLength;
        if (!string.IsNullOrEmpty(gpsData.ExposureBias))
            dict[LocalizationHelper.UI.ExposureBias] = gpsData.ExposureBias;
        if (!string.IsNullOrEmpty(gpsData.MeteringMode))
            dict[LocalizationHelper.UI.MeteringMode] = gpsData.MeteringMode;
        if (!string.IsNullOrEmpty(gpsData.Flash))
            dict[LocalizationHelper.UI.Flash] = gpsData.Flash;
        if (!string.IsNullOrEmpty(gpsData.WhiteBalance))
            dict[LocalizationHelper.UI.WhiteBalance] = gpsData.WhiteBalance;
        if (!string.IsNullOrEmpty(gpsData.ImageWidth))
            dict[LocalizationHelper.UI.ImageWidth] = gpsData.ImageWidth;
        if (!string.IsNullOrEmpty(gpsData.ImageHeight))
            dict[LocalizationHelper.UI.ImageHeight] = gpsData.ImageHeight;
        if (!string.IsNullOrEmpty(gpsData.XResolution))
            dict[LocalizationHelper.UI.HorizontalResolution] = gpsData.XResolution;
        if (!string.IsNullOrEmpty(gpsData.YResolution))
            dict[LocalizationHelper.UI.VerticalResolution] = gpsData.YResolution;
        if (!string.IsNullOrEmpty(gpsData.ColorSpace))
            dict[LocalizationHelper.UI.ColorSpace] = gpsData.ColorSpace;
        if (!string.IsNullOrEmpty(gpsData.Copyright))
            dict[LocalizationHelper.UI.Copyright] = gpsData.Copyright;
        if (!string.IsNullOrEmpty(gpsData.Artist))
            dict[LocalizationHelper.UI.Artist] = gpsData.Artist;
        // The speed reference is only looked at when a speed exists. K, M and N become km/h, mph
        // and knots; any other reference, or none, leaves the bare number. For example, "12.5"
        // with "K" gives "12.5 km/h".
        if (!string.IsNullOrEmpty(gpsData.GPSSpeed))
        {
            string spdRef = "";
                if (!string.IsNullOrEmpty(gpsData.GPSSpeedRef))
                    spdRef = gpsData.GPSSpeedRef == "K" ? "km/h" : gpsData.GPSSpeedRef == "M" ? "mph" : gpsData.GPSSpeedRef == "N" ? "knots" : "";
                dict[LocalizationHelper.UI.GPSSpeed] = gpsData.GPSSpeed + (string.IsNullOrEmpty(spdRef) ? "" : " " + spdRef);
            }
            // Track and its reference are copied as raw strings, with no unit or mapping, unlike
            // speed.
            if (!string.IsNullOrEmpty(gpsData.GPSTrack))
            dict[LocalizationHelper.UI.GPSTrack] = gpsData.GPSTrack;
        if (!string.IsNullOrEmpty(gpsData.GPSTrackRef))
            dict[LocalizationHelper.UI.GPSTrackRef] = gpsData.GPSTrackRef;
        if (!string.IsNullOrEmpty(gpsData.DateTime))
            dict[LocalizationHelper.UI.ShootingDateTime] = gpsData.DateTime;
        if (!string.IsNullOrEmpty(gpsData.OriginalDateTime))
            dict[LocalizationHelper.UI.OriginalDateTime] = gpsData.OriginalDateTime;
        if (!string.IsNullOrEmpty(gpsData.DigitizedDateTime))
            dict[LocalizationHelper.UI.DigitalDateTime] = gpsData.DigitizedDateTime;
        return dict;
    }

    /// <summary>
    /// Returns null when the path is empty or the file no longer exists, which makes
    /// UpdateDetailsPanel hide the file-info section and its save button.
    /// </summary>
    private Dictionary<string, string>? BuildFileInfoFromGpsData(GpsData gpsData)
    {
        if (string.IsNullOrEmpty(gpsData.FilePath) || !File.Exists(gpsData.FilePath))
            return null;
        try
        {
            // CreationTime and LastWriteTime are local times, so the pane shows the dates in the
            // machine's time zone.
            var fileInfo = new FileInfo(gpsData.FilePath);
            return new Dictionary<string, string>
            {
                [LocalizationHelper.UI.CreationDate] = fileInfo.CreationTime.ToString("yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                [LocalizationHelper.UI.ModificationDate] = fileInfo.LastWriteTime.ToString("yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
            };
        }
        catch (Exception ex)
        {
            // A failure between the existence check and reading the times is logged and treated
            // like a missing file.
            AppLogger.Warn($"Error getting file info: {ex.Message}", ex);
            return null;
        }
    }
}
