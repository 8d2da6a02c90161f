/*
 * Helper members of the main window for the map view. The marker and popup menu handlers change
 * shared fields (_currentMarkerType, _popupClickExif) and then start a map rebuild through
 * UpdateMapWithCurrentFilesAsync without awaiting it, so the rebuild reads whatever those fields
 * hold at that moment. The rest are stateless helpers. They format file sizes, escape text for
 * JavaScript string literals and turn counts into circled digits. They also decode small
 * thumbnails: video goes through the Shell, HEIC/HEIF through ImageMagick and other images through
 * WPF decoders. EXIF orientation codes map to WPF transforms, and the map type picks a Leaflet
 * tile-layer script and its maximum zoom.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using MapPhotoExplorer.Models;
using MapPhotoExplorer.Helpers;
using MapPhotoExplorer.ViewModels;
using ImageMagick;

namespace MapPhotoExplorer
{
    public partial class MainWindow : Window
    {
        // マーカータイプメニューアイテムクリックイベント
        private void MarkerMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Handler failures are caught and logged so a menu click never throws into the UI. The
            // rebuild task is discarded, so errors raised after its first await are not caught
            // here.
            try
            {
                // The item's Tag holds the marker type string. Items without a string Tag are
                // ignored. The values UpdateMarkerMenuState recognizes are "Default",
                // "ImgDirection", "FileName" and "Thumbnail".
                if (sender is MenuItem mi && mi.Tag is string markerType)
                {
                    // すべてのメニューアイテムのチェック状態をリセット
                    if (DefaultMarkerMenuItem != null)
                        DefaultMarkerMenuItem.IsChecked = false;
                    // Each named item is null-checked, so a missing one is skipped rather than
                    // throwing. Clearing all four and then checking the clicked item makes the
                    // menu behave like a radio group.
                    if (ImgDirectionMarkerMenuItem != null)
                        ImgDirectionMarkerMenuItem.IsChecked = false;
                    if (FileNameMarkerMenuItem != null)
                        FileNameMarkerMenuItem.IsChecked = false;
                    if (ThumbnailMarkerMenuItem != null)
                        ThumbnailMarkerMenuItem.IsChecked = false;

                    // クリックされたアイテムのチェック状態を設定
                    mi.IsChecked = true;

                    // マーカータイプを更新
                    _currentMarkerType = markerType;

                    // 地図をリロード
                    _ = UpdateMapWithCurrentFilesAsync(CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                // If an exception occurs partway through, the check marks may be left partly
                // updated, because nothing is rolled back.
                AppLogger.Warn($"Error changing marker type: {ex.Message}", ex);
            }
        }

        // マーカーボタンの表示を更新
        private void UpdateMarkerButton(string markerType, string displayText)
        {
            // Both the caption and the icon are optional targets, and each is updated only when
            // its element exists.
            try
            {
                // ボタンテキストを更新
                if (MarkerButtonText != null)
                {
                    // The caption is taken as given, with no localization or lookup here.
                    MarkerButtonText.Text = displayText;
                }

                // ボタン画像を更新
                if (MarkerButtonImage != null)
                {
                    string imagePath = $"Resources/マーカー標準.png";
                    // A pack URI resolves a resource compiled into the application assembly. A
                    // missing resource throws here, and the catch below logs it.
                    var bitmapImage = new System.Windows.Media.Imaging.BitmapImage(new Uri($"pack://application:,,,/{imagePath}"));
                    MarkerButtonImage.Source = bitmapImage;
                }
            }
            catch (Exception ex)
            {
                // On failure the button keeps its previous text or image, whichever was not yet
                // replaced.
                AppLogger.Warn($"Error updating marker button: {ex.Message}", ex);
            }
        }

        // マーカーメニューの状態を更新
        private void UpdateMarkerMenuState()
        {
            // This does the reverse of MarkerMenuItem_Click: it derives the check marks from
            // _currentMarkerType, for example after the field is set elsewhere. The comparison is
            // ordinal and case-sensitive, so an unrecognized value leaves all four items
            // unchecked.
            try
            {
                if (DefaultMarkerMenuItem != null)
                    DefaultMarkerMenuItem.IsChecked = _currentMarkerType == "Default";
                if (ImgDirectionMarkerMenuItem != null)
                    ImgDirectionMarkerMenuItem.IsChecked = _currentMarkerType == "ImgDirection";
                if (FileNameMarkerMenuItem != null)
                    FileNameMarkerMenuItem.IsChecked = _currentMarkerType == "FileName";
                if (ThumbnailMarkerMenuItem != null)
                    ThumbnailMarkerMenuItem.IsChecked = _currentMarkerType == "Thumbnail";
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error updating marker menu state: {ex.Message}", ex);
            }
        }

        // ポップアップ設定変更イベント
        private void PopupMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only the "ClickExif" tag changes state. Any other string tag still triggers a
                // map rebuild with the settings unchanged.
                if (sender is MenuItem mi && mi.Tag is string popupType)
                {
                    // 現在の状態を切り替え
                    if (popupType == "ClickExif")
                    {
                        // Only the field is toggled. The menu item's own IsChecked is not touched
                        // here, so its visual state depends on the item's own XAML settings.
                        _popupClickExif = !_popupClickExif;
                    }

                    // 地図を再読み込み
                    _ = UpdateMapWithCurrentFilesAsync(CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error changing popup setting: {ex.Message}", ex);
            }
        }


        // ファイルサイズを適切な単位でフォーマットするヘルパーメソッド
        private string FormatFileSize(long bytes)
        {
            // Divides by 1024 until the value drops below 1024 or the largest unit is reached. For
            // example, 1536 gives 1.5 and order 1, so the result is "1.5 KB".
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            // The order bound keeps the index inside sizes. Values of 1024 TB or more stay in TB,
            // for example 2^50 bytes gives "1024 TB". Zero and negative inputs skip the loop and
            // print in B.
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len /= 1024;
            }
            // The "0.##" format shows at most two decimals and drops trailing zeros, so 1048576
            // gives "1 MB". The decimal separator follows the current culture.
            return $"{len:0.##} {sizes[order]}";
        }

        // JavaScript用文字列エスケープ用ヘルパーメソッド
        private string EscapeJavaScriptString(string? input)
        {
            // Null and empty input are returned unchanged, so a null argument yields null despite
            // the non-nullable return type.
            if (string.IsNullOrEmpty(input))
                return input!;

            // The output is meant to sit inside a quoted JavaScript literal, and it works with
            // either quote style. Backslashes must be doubled first, or the backslashes added by
            // later replacements would be doubled again. For example, a'b becomes a\'b, and a\b
            // becomes a\\b. Hex escapes for < and > keep a value such as </script> from closing an
            // inline script block.
            return input.Replace("\\", "\\\\")  // バックスラッシュを最初にエスケープ
                       .Replace("'", "\\'")     // シングルクォートをエスケープ
                       .Replace("\"", "\\\"")   // ダブルクォートをエスケープ
                       .Replace("\n", "\\n")    // 改行をエスケープ
                       .Replace("\r", "\\r")    // キャリッジリターンをエスケープ
                       .Replace("\t", "\\t")    // タブをエスケープ
                       .Replace("\b", "\\b")    // バックスペースをエスケープ
                       .Replace("\f", "\\f")    // フォームフィードをエスケープ
                       .Replace("<", "\\x3C")   // HTMLタグ開始をエスケープ（XSS防止）
                       .Replace(">", "\\x3E");  // HTMLタグ終了をエスケープ（XSS防止）
        }

        // 数値を丸数字に変換するヘルパーメソッド（1-50に対応）
        private string GetCircledNumber(int number)
        {
            // The offsets map each range onto its first code point. For example, 5 gives U+2460+4
            // = U+2464, 21 gives U+3251 and 36 gives U+32B1. Zero and negative numbers also take
            // the plain ToString path.
            if (number >= 1 && number <= 20)
            {
                // ①-⑳ (U+2460-U+2473)
                return char.ConvertFromUtf32(0x2460 + number - 1);
            }
            else if (number >= 21 && number <= 35)
            {
                // ㉑-㉟ (U+3251-U+325F)
                return char.ConvertFromUtf32(0x3251 + number - 21);
            }
            else if (number >= 36 && number <= 50)
            {
                // ㊱-㊿ (U+32B1-U+32BF)
                return char.ConvertFromUtf32(0x32B1 + number - 36);
            }
            else
            {
                // 51以上の場合は通常の数字
                return number.ToString();
            }
        }

        // ファイルサムネイル生成メソッド（既定48ピクセル、動画対応）
        private BitmapSource? GenerateThumbnail(string filePath, int thumbnailSize = 48)
        {
            // Every failure on any path ends in a logged warning and a null return, so callers
            // must handle null. Unsupported extensions also return null, but without logging.
            try
            {
                // Lower-casing makes the extension checks case-insensitive. A path without an
                // extension yields an empty string and falls through to the unsupported return.
                string extension = Path.GetExtension(filePath).ToLower();

                // 動画ファイルの場合はShell APIでサムネイル取得
                if (VideoFileHelper.IsVideoExtension(extension))
                {
                    // Video is checked first, so video extensions never reach the image-format
                    // list below.
                    return ShellThumbnail.GetThumbnail(filePath, thumbnailSize, thumbnailSize, true);
                }

                // 対応する画像形式かチェック
                if (!(extension == ".jpg" || extension == ".jpeg" ||
                      extension == ".png" || extension == ".bmp" ||
                      extension == ".gif" || extension == ".tiff" ||
                      extension == ".tif" || extension == ".heic" ||
                      extension == ".heif"))
                {
                    return null; // サポートされていない形式
                }

                // HEIC/HEIFファイルは専用の処理
                if (extension == ".heic" || extension == ".heif")
                {
                    // HEIC/HEIF has its own catch, which logs the full path. The outer catch logs
                    // only the file name.
                    try
                    {
                        // Thumbnail shrinks the image to fit inside the square box while keeping
                        // its aspect ratio.
                        using (var image = new MagickImage(filePath))
                        {
                            // サムネイルサイズに縮小
                            image.Thumbnail((uint)thumbnailSize, (uint)thumbnailSize);
                            // Orientation is applied to the pixels after resizing. The PNG written
                            // next carries the corrected image, not an orientation tag.
                            image.AutoOrient();

                            using (var stream = new System.IO.MemoryStream())
                            {
                                // Re-encoding to PNG in memory produces a format the WPF decoder
                                // reads directly. The stream must then be rewound, or the decoder
                                // would start reading at its end.
                                image.Write(stream, MagickFormat.Png);
                                stream.Position = 0;

                                var bitmap = new BitmapImage();
                                bitmap.BeginInit();
                                // OnLoad decodes the whole stream during EndInit, so the bitmap
                                // remains valid after the using block disposes the stream. Freeze
                                // makes it usable from other threads.
                                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                                bitmap.StreamSource = stream;
                                bitmap.EndInit();
                                bitmap.Freeze();
                                return bitmap;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Warn($"HEIC サムネイル生成エラー: {filePath} - {ex.Message}", ex);
                        return null;
                    }
                }

                // 通常の画像ファイルの処理
                BitmapImage thumbnail = new BitmapImage();
                // IgnoreColorProfile makes decoding skip embedded color profiles. Only
                // DecodePixelWidth is set, so the height scales with the aspect ratio: a 4000×3000
                // photo at size 48 decodes to 48×36.
                thumbnail.BeginInit();
                thumbnail.CacheOption = BitmapCacheOption.OnLoad;
                thumbnail.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;

                // 共有読み込みで開く
                try
                {
                    // FileShare.ReadWrite lets the file open even while another process holds it
                    // open for writing.
                    using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        thumbnail.StreamSource = fileStream;
                        thumbnail.DecodePixelWidth = thumbnailSize;
                        thumbnail.EndInit();
                        thumbnail.Freeze(); // UIスレッドからアクセス可能にする
                        return thumbnail;
                    }
                }
                catch (IOException)
                {
                    // FileStreamでのアクセスが失敗した場合、別の方法を試行
                    using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var memoryStream = new MemoryStream())
                    {
                        // The fallback copies the whole file into memory and decodes from there,
                        // leaving CreateOptions at its default. A failure here propagates to the
                        // outer catch and yields null.
                        fileStream.CopyTo(memoryStream);
                        memoryStream.Position = 0;
                        
                        // A new BitmapImage is created instead of reusing the one whose
                        // initialization already began in the failed attempt.
                        thumbnail = new BitmapImage();
                        thumbnail.BeginInit();
                        thumbnail.CacheOption = BitmapCacheOption.OnLoad;
                        thumbnail.StreamSource = memoryStream;
                        thumbnail.DecodePixelWidth = thumbnailSize;
                        thumbnail.EndInit();
                        thumbnail.Freeze();
                        return thumbnail;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"サムネイル生成エラー: {Path.GetFileName(filePath)} - {ex.Message}", ex);
                return null; // 生成失敗時は null を返す
            }
        }

        // EXIF Orientationに基づいて画像を回転・反転するメソッド
        private BitmapSource ApplyExifOrientation(BitmapSource source, int orientation)
        {
            // The codes are the EXIF Orientation values 1 to 8. Any other value returns the source
            // unchanged. TransformedBitmap accepts only rotations in multiples of 90 degrees, and
            // WPF's positive angles turn clockwise.
            switch (orientation)
            {
                case 1: // Normal
                    return source;
                case 2: // Horizontal flip
                    return new TransformedBitmap(source, new ScaleTransform(-1, 1));
                case 3: // 180 rotate
                    return new TransformedBitmap(source, new RotateTransform(180));
                case 4: // Vertical flip
                    return new TransformedBitmap(source, new ScaleTransform(1, -1));
                case 5: // Horizontal flip + 90 rotate
                    // A TransformGroup applies its children in order, so code 5 rotates 90 degrees
                    // and then mirrors horizontally. Code 7 does the same with 270 degrees.
                    var transform5 = new TransformGroup();
                    transform5.Children.Add(new RotateTransform(90));
                    transform5.Children.Add(new ScaleTransform(-1, 1));
                    return new TransformedBitmap(source, transform5);
                case 6: // 90 rotate
                    return new TransformedBitmap(source, new RotateTransform(90));
                case 7: // Horizontal flip + 270 rotate
                    var transform7 = new TransformGroup();
                    transform7.Children.Add(new RotateTransform(270));
                    transform7.Children.Add(new ScaleTransform(-1, 1));
                    return new TransformedBitmap(source, transform7);
                case 8: // 270 rotate
                    return new TransformedBitmap(source, new RotateTransform(270));
                default:
                    return source;
            }
        }

        // 地図タイルレイヤーのスクリプトを取得
        private string GetTileLayerScript()
        {
            // The returned text is spliced into page script and assumes a Leaflet map object named
            // map already exists. Tiles are added with addTo, so this must run after the map is
            // created.
            var isJa = LocalizationHelper.IsJapanese;
            
            // Unrecognized map types fall back to standard OpenStreetMap. {s} together with
            // subdomains spreads tile requests over the a, b and c hosts. Each maxZoom here
            // mirrors GetMaxZoomLevel, and the doubled quotes are verbatim-string escapes for HTML
            // attribute quotes.
            return _currentMapType switch
            {
                "OsmStandard" => @"
        L.tileLayer('https://tile.openstreetmap.org/{z}/{x}/{y}.png', {
            attribution: '&copy; <a href=""https://www.openstreetmap.org/copyright"">OpenStreetMap</a>',
            maxZoom: 19
        }).addTo(map);",
                "OsmHumanitarian" => isJa ? @"
        L.tileLayer('https://{s}.tile.openstreetmap.fr/hot/{z}/{x}/{y}.png', {
            attribution: '&copy; <a href=""https://www.openstreetmap.org/copyright"">OpenStreetMap</a> contributors, <a href=""https://www.hotosm.org/"">Humanitarian OpenStreetMap Team</a>',
            maxZoom: 19,
            subdomains: ['a', 'b', 'c']
        }).addTo(map);" : @"
        L.tileLayer('https://{s}.tile.openstreetmap.fr/hot/{z}/{x}/{y}.png', {
            attribution: '&copy; <a href=""https://www.openstreetmap.org/copyright"">OpenStreetMap</a> contributors, <a href=""https://www.hotosm.org/"">Humanitarian OpenStreetMap Team</a>',
            maxZoom: 19,
            subdomains: ['a', 'b', 'c']
        }).addTo(map);",
                "OsmTopo" => isJa ? @"
        L.tileLayer('https://{s}.tile.opentopomap.org/{z}/{x}/{y}.png', {
            attribution: '&copy; <a href=""https://www.openstreetmap.org/copyright"">OpenStreetMap</a> contributors, <a href=""https://opentopomap.org"">OpenTopoMap</a>',
            maxZoom: 17,
            subdomains: ['a', 'b', 'c']
        }).addTo(map);" : @"
        L.tileLayer('https://{s}.tile.opentopomap.org/{z}/{x}/{y}.png', {
            attribution: '&copy; <a href=""https://www.openstreetmap.org/copyright"">OpenStreetMap</a> contributors, <a href=""https://opentopomap.org"">OpenTopoMap</a>',
            maxZoom: 17,
            subdomains: ['a', 'b', 'c']
        }).addTo(map);",
                "OsmCycle" => isJa ? @"
        L.tileLayer('https://{s}.tile-cyclosm.openstreetmap.fr/cyclosm/{z}/{x}/{y}.png', {
            attribution: '&copy; <a href=""https://www.openstreetmap.org/copyright"">OpenStreetMap</a> contributors, <a href=""https://www.cyclosm.org"">CyclOSM</a>',
            maxZoom: 20,
            subdomains: ['a', 'b', 'c']
        }).addTo(map);" : @"
        L.tileLayer('https://{s}.tile-cyclosm.openstreetmap.fr/cyclosm/{z}/{x}/{y}.png', {
            attribution: '&copy; <a href=""https://www.openstreetmap.org/copyright"">OpenStreetMap</a> contributors, <a href=""https://www.cyclosm.org"">CyclOSM</a>',
            maxZoom: 20,
            subdomains: ['a', 'b', 'c']
        }).addTo(map);",
                "GsiStandard" => @"
        L.tileLayer('https://cyberjapandata.gsi.go.jp/xyz/std/{z}/{x}/{y}.png', {
            attribution: '<a href=""https://maps.gsi.go.jp/development/ichiran.html"" target=""_blank"">地理院タイル</a>',
            maxZoom: 18
        }).addTo(map);",
                "GsiPale" => @"
        L.tileLayer('https://cyberjapandata.gsi.go.jp/xyz/pale/{z}/{x}/{y}.png', {
            attribution: '<a href=""https://maps.gsi.go.jp/development/ichiran.html"" target=""_blank"">地理院タイル</a>',
            maxZoom: 18
        }).addTo(map);",
                "GsiPhoto" => @"
        L.tileLayer('https://cyberjapandata.gsi.go.jp/xyz/seamlessphoto/{z}/{x}/{y}.jpg', {
            attribution: '<a href=""https://maps.gsi.go.jp/development/ichiran.html"" target=""_blank"">地理院タイル</a>',
            maxZoom: 18
        }).addTo(map);",
                "GsiBlank" => @"
        L.tileLayer('https://cyberjapandata.gsi.go.jp/xyz/blank/{z}/{x}/{y}.png', {
            attribution: '<a href=""https://maps.gsi.go.jp/development/ichiran.html"" target=""_blank"">地理院タイル</a>',
            maxZoom: 14
        }).addTo(map);",
                "GsiEnglish" => @"
        L.tileLayer('https://cyberjapandata.gsi.go.jp/xyz/english/{z}/{x}/{y}.png', {
            attribution: '<a href=""https://maps.gsi.go.jp/development/ichiran.html"" target=""_blank"">地理院タイル</a>',
            maxZoom: 11
        }).addTo(map);",
                "GsiHillshade" => @"
        L.tileLayer('https://cyberjapandata.gsi.go.jp/xyz/hillshademap/{z}/{x}/{y}.png', {
            attribution: '<a href=""https://maps.gsi.go.jp/development/ichiran.html"" target=""_blank"">地理院タイル</a>',
            maxZoom: 16
        }).addTo(map);",
                "GsiSlope" => @"
        L.tileLayer('https://cyberjapandata.gsi.go.jp/xyz/slopemap/{z}/{x}/{y}.png', {
            attribution: '<a href=""https://maps.gsi.go.jp/development/ichiran.html"" target=""_blank"">地理院タイル</a>',
            maxZoom: 15
        }).addTo(map);",
                "GsiLandsat" => @"
        L.tileLayer('https://cyberjapandata.gsi.go.jp/xyz/lndst/{z}/{x}/{y}.png', {
            attribution: '<a href=""https://maps.gsi.go.jp/development/ichiran.html"" target=""_blank"">地理院タイル</a>',
            maxZoom: 13
        }).addTo(map);",
                _ => @"
        L.tileLayer('https://tile.openstreetmap.org/{z}/{x}/{y}.png', {
            attribution: '&copy; <a href=""https://www.openstreetmap.org/copyright"">OpenStreetMap</a>',
            maxZoom: 19
        }).addTo(map);"
            };
        }

        /// <summary>
        /// The map type is passed in rather than read from _currentMapType. For the keys shared
        /// with GetTileLayerScript, the values match its maxZoom settings, so a change to one table
        /// must be made in both. Unknown types get 19, the same as that method's fallback.
        /// </summary>
        private int GetMaxZoomLevel(string mapType)
        {
            // マップタイプごとの最大ズームレベルを定義
            int maxZoom = mapType switch
            {
                "OsmStandard" => 19,
                "OsmHumanitarian" => 19,
                "OsmTopo" => 17,
                "OsmCycle" => 20,
                "GsiStandard" => 18,
                "GsiPale" => 18,
                "GsiPhoto" => 18,
                "GsiBlank" => 14,
                "GsiEnglish" => 11,
                "GsiHillshade" => 16,
                "GsiSlope" => 15,
                "GsiLandsat" => 13,
                "GoogleMapRoadmap" => 22,
                "GoogleMapTerrain" => 22,
                "GoogleMapSatellite" => 22,
                "GoogleMapHybrid" => 22,
                _ => 19
            };
            return maxZoom;
        }
    }
}
