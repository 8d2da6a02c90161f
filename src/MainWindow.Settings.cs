/*
 * Saves and restores the main window's settings as an XML document and keeps the restored window
 * within the monitors. Each Load method receives the root element and looks up one named child. It
 * copies attribute values into fields or view-model properties only when they are present and
 * parse, so missing data leaves the current defaults in place. SaveSettings builds a brand-new
 * document, has each Save helper append one child element in a fixed order, and writes the file in
 * one call, so any element that no helper writes is not kept. The Google API key is passed through
 * ClassEncrypt with the COMPUTERNAME value on both the save and load paths. EnsureWindowIsOnScreen
 * clamps the window's size and position against the virtual screen that spans all monitors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Web;
using System.Xml; 

using Microsoft.Win32;
using System.Security.Cryptography;

namespace MapPhotoExplorer
{
    /// <summary>
    /// 設定保存/復元関連ロジック
    /// </summary>
    public partial class MainWindow
    {
        #region 設定保存/復元
        #region 設定画面を閉じる時の処理
        /// <summary>
        /// 現在のウィンドウが画面内に表示されるように調整する
        /// </summary>
        private void EnsureWindowIsOnScreen()
        {
            // Any exception is logged as a warning and swallowed, so a failed adjustment never
            // stops the caller.
            try
            {
                // 仮想画面全体の境界を取得（マルチモニタ対応）
                double virtualScreenLeft = SystemParameters.VirtualScreenLeft;
                double virtualScreenTop = SystemParameters.VirtualScreenTop;
                double virtualScreenWidth = SystemParameters.VirtualScreenWidth;
                double virtualScreenHeight = SystemParameters.VirtualScreenHeight;

                // 仮想画面が取得できない（0の場合）は何もしない
                if (virtualScreenWidth <= 0 || virtualScreenHeight <= 0) return;
                
                // Example: left -1920 and width 3840 give a right edge of 1920.
                double virtualScreenRight = virtualScreenLeft + virtualScreenWidth;
                double virtualScreenBottom = virtualScreenTop + virtualScreenHeight;

                // 現在のウィンドウサイズを確認
                if (double.IsNaN(Left) || double.IsNaN(Top) || double.IsNaN(Width) || double.IsNaN(Height))
                {
                    // 無効な値の場合は何もしない
                    return;
                }

                // ウィンドウサイズが画面より大きい場合は調整
                if (Width > virtualScreenWidth)
                {
                    // Size is clamped first so that the repositioning below works with sizes that
                    // already fit.
                    Width = virtualScreenWidth;
                }
                if (Height > virtualScreenHeight)
                {
                    Height = virtualScreenHeight;
                }

                // ウィンドウが画面外にある場合は画面内に移動
                // 左端が画面外（最低100pxは見えているように調整）
                if (Left + Width < virtualScreenLeft + 100)
                {
                    // The window's right edge must be at least 100 px inside the left bound.
                    // Example: with a virtual left of 0, Left -900 and Width 800 give a right edge
                    // of -100, which is below 100, so the window snaps to the left edge.
                    Left = virtualScreenLeft;
                }
                // 右端が画面外
                else if (Left > virtualScreenRight - 100) 
                { 
                    // Example: with a virtual right of 1920, Left 1850 is past 1820, so Left
                    // becomes 1920 minus Width and the right edge aligns with the screen edge.
                    Left = virtualScreenRight - Width;
                }

                // 上端が画面外
                if (Top < virtualScreenTop)
                {
                    // A top edge above the virtual screen snaps down to it, with no 100 px margin,
                    // so the top of the window is always visible.
                    Top = virtualScreenTop;
                }
                // 下端が画面外（最低100pxは見えているように調整）
                else if (Top > virtualScreenBottom - 100)
                {
                    // Example: with a virtual bottom of 1080, Top 1000 is past 980, so Top becomes
                    // 1080 minus Height.
                    Top = virtualScreenBottom - Height;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"EnsureWindowIsOnScreen error: {ex.Message}", ex);
                // エラーが発生してもアプリケーションを継続
            }
        }

        #endregion

        #region 画面再表示時のミニマップ・アドレスの処理
        /// <summary>設定ファイルから地図設定を読み込む</summary>
        private void LoadMapSettings(XmlElement root)
        {
            // Without a map element, the field initializers stay in effect ("OsmStandard", zoom
            // 15, "Default").
            XmlNode mapNode = root.SelectSingleNode("map");
            if (mapNode == null) return;

            // 地図タイプ
            var typeAttr = mapNode.Attributes?["type"];
            if (typeAttr != null && !string.IsNullOrEmpty(typeAttr.Value))
            {
                // The map-type button is refreshed as well, so the UI matches the restored type.
                _currentMapType = typeAttr.Value;
                // ドロップダウンメニューボタンのテキストを更新
                SetMapTypeComboBoxSelection(_currentMapType);
            }

            // ズームレベル
            var zoomAttr = mapNode.Attributes?["zoomLevel"];
            // Any integer that parses is taken as is; a non-numeric value keeps the previous zoom
            // level.
            if (zoomAttr != null && int.TryParse(zoomAttr.Value, out int zoomLevel))
            {
                _mapZoomLevel = zoomLevel;
            }

            // マーカー種類
            var markerAttr = mapNode.Attributes?["markerType"];
            if (markerAttr != null && !string.IsNullOrEmpty(markerAttr.Value))
            {
                _currentMarkerType = markerAttr.Value;
            }
        }

        //　Googleapi 画面再表示
        /// <summary>
        /// Google API設定を読み込む。暗号化された鍵がある場合は改竄チェック付きで復号する。
        /// </summary>
        private void LoadGoogleApiSettings(XmlElement root, string? envComputername)
        {
            // With no google element, googleMapsApiKey keeps its current value.
            var googleNode = root.SelectSingleNode("google");
            if (googleNode == null) return;

            // 暗号化キーを優先
            var encNode = googleNode.Attributes?["cipher_api_key"];
            // A non-empty cipher_api_key takes priority. SaveGoogleApiSettings always writes this
            // attribute, empty when there is no key, so the plaintext branch runs only for files
            // whose cipher value is missing or empty.
            if (encNode != null && !string.IsNullOrEmpty(encNode.Value))
            {
                try
                {
                    // A null machine name becomes an empty string, the same substitution
                    // SaveSettings makes, so both directions pass the same value.
                    googleMapsApiKey = ClassEncrypt.DecryptString(encNode.Value, envComputername ?? string.Empty);
                }
                catch (Exception ex)
                {
                    // Any decryption failure clears the key instead of propagating, so the
                    // remaining sections still load.
                    AppLogger.Warn($"Google API key decryption failed: {ex.Message}", ex);
                    // 改竄または復号失敗 -> 不正とみなしてクリア
                    googleMapsApiKey = string.Empty;
                }
            }
            else
            {
                // 旧バージョン互換（平文）。存在すればメモリのみに取り込む（ファイル上は変換を行わない）
                var planeNode = googleNode.Attributes?["api_key"];
                if (planeNode != null)
                {
                    // The plaintext value is taken even when empty. The next SaveSettings writes
                    // only cipher_api_key because it rebuilds the document, so api_key does not
                    // survive a save.
                    googleMapsApiKey = planeNode.Value;
                }
            }
        }
        #endregion

        #region Explorerパネル・Detailsパネル・最後フォルダの復元
        /// <summary>設定ファイルから詳細情報パネルの表示状態を読み込む</summary>
        private void LoadDetailsPanelSettings(XmlElement root)
        {
            XmlNode detailsNode = root.SelectSingleNode("details");
            if (detailsNode == null) return;

            var visibleAttr = detailsNode.Attributes?["visible"];
            if (visibleAttr != null)
            {
                // Only the exact lowercase "true" makes the panel visible;
                // SaveDetailsPanelSettings writes "true" or "false", and any other value hides the
                // panel.
                _isDetailsPanelVisible = visibleAttr.Value == "true";
            }
        }

        /// <summary>設定ファイルからパス履歴を読み込む</summary>
        private void LoadPathHistorySettings(XmlElement root)
        {
            XmlNode pathHistoryNode = root.SelectSingleNode("pathHistory");
            if (pathHistoryNode == null) return;
            // Without a view model there is no collection to fill, so the element is ignored.
            if (ViewModel?.PathHistory == null) return;

            // 復元されたパスと最後に開いていたパスを収集
            var loadedPaths = new List<string>();

            // ワーカースレッドからパスを渡すための準備（Directory.Exists は数千件で数秒かかるため非同期化）
            ViewModel.PathHistory.Clear();
            // Children that are not "path" elements, and path elements with blank text, are
            // skipped; duplicate paths are kept as they appear.
            foreach (XmlNode pathNode in pathHistoryNode.ChildNodes)
            {
                if (pathNode.Name == "path" && !string.IsNullOrWhiteSpace(pathNode.InnerText))
                {
                    string path = pathNode.InnerText;
                    // Paths are added immediately on the calling thread, so the history is usable
                    // before the existence checks finish.
                    ViewModel.PathHistory.Add(path);
                    loadedPaths.Add(path);
                }
            }

            // Runs fire-and-forget on the thread pool and reads only loadedPaths, a private list,
            // so the bound collection is never touched off the UI thread.
            _ = Task.Run(() =>
            {
                var missingPaths = new System.Collections.Generic.List<string>();
                foreach (var path in loadedPaths)
                {
                    try
                    {
                        if (!System.IO.Directory.Exists(path))
                            missingPaths.Add(path);
                    }
                    catch
                    {
                        // A path that throws during the check, for example one with invalid
                        // characters, is treated as missing.
                        missingPaths.Add(path);
                    }
                }

                if (missingPaths.Count > 0)
                {
                    // Removal is marshalled back to the window's dispatcher. A path listed twice
                    // appears twice in missingPaths, and each Remove call drops one occurrence.
                    Dispatcher.InvokeAsync(() =>
                    {
                        foreach (var path in missingPaths)
                            ViewModel?.PathHistory?.Remove(path);
                    });
                }
            });
        }
        #endregion

        #region 画面再表示で読み込む項目一覧の処理
        /// <summary>設定ファイルからヘッダー表示設定を読み込む</summary>
        private void LoadHeaderSettings(XmlElement root)
        {
            XmlNode? elHeader = root.SelectSingleNode("header");
            // The header section is skipped entirely when there is no view model to receive the
            // flags.
            if (elHeader == null || ViewModel == null) return;

            // The attribute names match those SaveHeaderSettings writes, which stores values with
            // bool.ToString() ("True"/"False").
            LoadBoolAttribute(elHeader, "imageWidth", (v) => ViewModel.ShowImageWidth = v);
            LoadBoolAttribute(elHeader, "imageHeight", (v) => ViewModel.ShowImageHeight = v);
            LoadBoolAttribute(elHeader, "horizontalResolution", (v) => ViewModel.ShowHorizontalResolution = v);
            LoadBoolAttribute(elHeader, "verticalResolution", (v) => ViewModel.ShowVerticalResolution = v);
            LoadBoolAttribute(elHeader, "photoTakenDate", (v) => ViewModel.ShowPhotoTakenDate = v);
            LoadBoolAttribute(elHeader, "latitude", (v) => ViewModel.ShowLatitude = v);
            LoadBoolAttribute(elHeader, "longitude", (v) => ViewModel.ShowLongitude = v);
            LoadBoolAttribute(elHeader, "address", (v) => ViewModel.ShowAddress = v);
            LoadBoolAttribute(elHeader, "title", (v) => ViewModel.ShowTitle = v);
            LoadBoolAttribute(elHeader, "photoDirection", (v) => ViewModel.ShowPhotoDirection = v);
        }
        #endregion

        #region 設定ファイルからCSVファイル出力設定を読み込む
        /// <summary>設定ファイルからCSV設定を読み込む</summary>
        private void LoadCsvSettings(XmlElement root)
        {
            XmlNode csvNode = root.SelectSingleNode("csv");
            if (csvNode == null) return;

            var fileNameAttr = csvNode.Attributes?["fileName"];
            // An empty fileName keeps the default "list.csv".
            if (fileNameAttr != null && !string.IsNullOrEmpty(fileNameAttr.Value))
            {
                _lastCsvFileName = fileNameAttr.Value;
            }

            var encodingAttr = csvNode.Attributes?["encoding"];
            if (encodingAttr != null && !string.IsNullOrEmpty(encodingAttr.Value))
            {
                // "ShiftJIS" in any letter case selects Shift-JIS; any other non-empty value, such
                // as the saved "UTF8", selects UTF-8.
                _csvUseShiftJis = encodingAttr.Value.Equals("ShiftJIS", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>設定ファイルから最後のフォルダパスを読み込む</summary>
        private void LoadLastFolderSettings(XmlElement root)
        {
            XmlNode folderNode = root.SelectSingleNode("lastFolder");
            if (folderNode == null) return;

            var pathAttr = folderNode.Attributes?["path"];
            // The value is kept even if the folder no longer exists.
            if (pathAttr != null && !string.IsNullOrEmpty(pathAttr.Value))
            {
                // パス存在確認はここでは行わない
                _lastFolderPath = pathAttr.Value;
            }
        }
        #endregion

        #region ファイル一覧の表示項目の選択状態更新
        /// <summary>地図タイプのコンボボックス選択状態を更新</summary>
        private void SetMapTypeComboBoxSelection(string mapType)
        {
            // カスタムドロップダウンメニューボタンのテキストを更新
            UpdateMapTypeButton(mapType);
        }
        #endregion
        #endregion
        #region 設定の保存
        /// <summary>
        /// 現在のウィンドウ設定を保存し、必要に応じてGoogle APIキーを暗号化
        /// </summary>
        private void SaveSettings()
        {
            // Any failure while building or writing the file is reported in a message box rather
            // than thrown.
            try
            {
                // settingFile is set by the constructor; an empty value means nothing is written.
                if (string.IsNullOrEmpty(settingFile)) return;

                // A fresh document replaces the file's whole contents, including nodes written
                // earlier by SaveSingleNodeSetting.
                var xmldoc = new XmlDocument();
                XmlElement root = xmldoc.CreateElement("settings");
                xmldoc.AppendChild(root);

                // 環境名
                var envComputername = Environment.GetEnvironmentVariable("COMPUTERNAME");
                // A missing COMPUTERNAME is saved with an empty string, matching the null-to-empty
                // handling in LoadGoogleApiSettings.
                if (string.IsNullOrEmpty(envComputername)) envComputername = "";

                // The call order fixes the order of elements in the file. Readers look nodes up by
                // name, so the order does not affect loading.
                SaveWindowSettings(xmldoc, root);
                SaveMapSettings(xmldoc, root);
                SaveGoogleApiSettings(xmldoc, root, envComputername);
                SaveDetailsPanelSettings(xmldoc, root);
                SavePathHistorySettings(xmldoc, root);
                SaveHeaderSettings(xmldoc, root);
                SaveCsvSettings(xmldoc, root);
                SaveLastFolderSettings(xmldoc, root);
                SaveViewSettings(xmldoc, root);

                xmldoc.Save(settingFile);
            }
            catch (Exception ex)
            {
                string errMsg = LocalizationHelper.JpEn("設定の保存に失敗しました。", "Failed to save settings.");
                // The message includes the exception message and stack trace, and the window title
                // is used as the caption.
                MessageBox.Show($"{errMsg}\n\n({ex.Message})\n\n{ex.StackTrace}", aplTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>ウィンドウ設定を保存</summary>
        private void SaveWindowSettings(XmlDocument xmldoc, XmlElement root)
        {
            XmlElement elWin = xmldoc.CreateElement("window");
            // Local helper that appends one string attribute to the captured window element.
            void AddAttr(string name, string value)
            {
                XmlAttribute attr = xmldoc.CreateAttribute(name);
                attr.Value = value;
                elWin.Attributes.Append(attr);
            }
            // Invariant culture keeps '.' as the decimal separator, so 1234.5 is never written as
            // "1234,5" under a comma locale.
            AddAttr("left", this.Left.ToString(System.Globalization.CultureInfo.InvariantCulture));
            AddAttr("top", this.Top.ToString(System.Globalization.CultureInfo.InvariantCulture));
            AddAttr("width", this.Width.ToString(System.Globalization.CultureInfo.InvariantCulture));
            AddAttr("height", this.Height.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Two separate flags are written; a normal window writes "false" for both.
            AddAttr("maximized", this.WindowState == WindowState.Maximized ? "true" : "false");
            AddAttr("minimized", this.WindowState == WindowState.Minimized ? "true" : "false");
            root.AppendChild(elWin);
        }

        /// <summary>表示モードとアイコンサイズを保存</summary>
        private void SaveViewSettings(XmlDocument xmldoc, XmlElement root)
        {
            // Without a MainViewModel, no ViewMode or IconSize element is written, so both are
            // missing from the rewritten file.
            if (DataContext is not MainViewModel vm) return;

            XmlElement viewModeNode = xmldoc.CreateElement("ViewMode");
            // Enum names such as "LargeIcon" are written, the same format SaveViewModeSetting and
            // SaveIconSizeSetting use.
            viewModeNode.InnerText = vm.CurrentViewMode.ToString();
            root.AppendChild(viewModeNode);

            XmlElement iconSizeNode = xmldoc.CreateElement("IconSize");
            iconSizeNode.InnerText = vm.CurrentIconSize.ToString();
            root.AppendChild(iconSizeNode);
        }

        /// <summary>地図設定を保存</summary>
        private void SaveMapSettings(XmlDocument xmldoc, XmlElement root)
        {
            XmlElement mapNode = xmldoc.CreateElement("map");

            XmlAttribute typeAttr = xmldoc.CreateAttribute("type");
            typeAttr.Value = _currentMapType;
            mapNode.Attributes.Append(typeAttr);

            XmlAttribute zoomAttr = xmldoc.CreateAttribute("zoomLevel");
            zoomAttr.Value = _mapZoomLevel.ToString();
            mapNode.Attributes.Append(zoomAttr);

            XmlAttribute markerAttr = xmldoc.CreateAttribute("markerType");
            markerAttr.Value = _currentMarkerType;
            mapNode.Attributes.Append(markerAttr);

            root.AppendChild(mapNode);
        }

        /// <summary>Google API設定を保存（コンピュータ名で暗号化）</summary>
        private void SaveGoogleApiSettings(XmlDocument xmldoc, XmlElement root, string envComputername)
        {
            XmlElement googleNode = xmldoc.CreateElement("google");
            XmlAttribute encAttr = xmldoc.CreateAttribute("cipher_api_key");
            
            // An empty key produces an empty cipher_api_key. On load, the plaintext branch then
            // finds no api_key, so the key stays empty.
            if (!string.IsNullOrEmpty(googleMapsApiKey))
            {
                encAttr.Value = ClassEncrypt.EncryptString(googleMapsApiKey, envComputername);
            }
            else
            {
                encAttr.Value = string.Empty;
            }
            
            googleNode.Attributes.Append(encAttr);
            root.AppendChild(googleNode);
        }

        /// <summary>詳細情報パネルの表示状態を保存</summary>
        private void SaveDetailsPanelSettings(XmlDocument xmldoc, XmlElement root)
        {
            XmlElement detailsNode = xmldoc.CreateElement("details");
            XmlAttribute visibleAttr = xmldoc.CreateAttribute("visible");
            // The panel's actual Visibility is read, so both Collapsed and Hidden are saved as
            // "false".
            visibleAttr.Value = DetailsPanel.Visibility == Visibility.Visible ? "true" : "false";
            detailsNode.Attributes.Append(visibleAttr);
            root.AppendChild(detailsNode);
        }

        /// <summary>パス履歴を保存</summary>
        private void SavePathHistorySettings(XmlDocument xmldoc, XmlElement root)
        {
            XmlElement pathHistoryNode = xmldoc.CreateElement("pathHistory");

            // One path element is written per history entry, in collection order; duplicates
            // included.
            if (ViewModel?.PathHistory != null)
            {
                foreach (string path in ViewModel.PathHistory)
                {
                    XmlElement pathElement = xmldoc.CreateElement("path");
                    pathElement.InnerText = path;
                    pathHistoryNode.AppendChild(pathElement);
                }
            }

            root.AppendChild(pathHistoryNode);
        }

        /// <summary>ヘッダー設定を保存</summary>
        private void SaveHeaderSettings(XmlDocument xmldoc, XmlElement root)
        {
            XmlElement elHeader = xmldoc.CreateElement("header");
            void AddAttr(string name, bool value)
            {
                XmlAttribute attr = xmldoc.CreateAttribute(name);
                // bool.ToString() writes "True" or "False".
                attr.Value = value.ToString();
                elHeader.Attributes.Append(attr);
            }
            // With no view model, an empty header element is still written, and loading it changes
            // nothing.
            if (ViewModel != null)
            {
                AddAttr("imageWidth", ViewModel.ShowImageWidth);
                AddAttr("imageHeight", ViewModel.ShowImageHeight);
                AddAttr("horizontalResolution", ViewModel.ShowHorizontalResolution);
                AddAttr("verticalResolution", ViewModel.ShowVerticalResolution);
                AddAttr("photoTakenDate", ViewModel.ShowPhotoTakenDate);
                AddAttr("latitude", ViewModel.ShowLatitude);
                AddAttr("longitude", ViewModel.ShowLongitude);
                AddAttr("address", ViewModel.ShowAddress);
                AddAttr("title", ViewModel.ShowTitle);
                AddAttr("photoDirection", ViewModel.ShowPhotoDirection);
            }
            root.AppendChild(elHeader);
        }

        /// <summary>CSV設定を保存</summary>
        private void SaveCsvSettings(XmlDocument xmldoc, XmlElement root)
        {
            XmlElement csvNode = xmldoc.CreateElement("csv");
            XmlAttribute fileNameAttr = xmldoc.CreateAttribute("fileName");
            fileNameAttr.Value = _lastCsvFileName;
            csvNode.Attributes.Append(fileNameAttr);

            XmlAttribute encodingAttr = xmldoc.CreateAttribute("encoding");
            // Only these two tokens are written; the loader maps anything other than "ShiftJIS" to
            // UTF-8.
            encodingAttr.Value = _csvUseShiftJis ? "ShiftJIS" : "UTF8";
            csvNode.Attributes.Append(encodingAttr);
            root.AppendChild(csvNode);
        }

        /// <summary>最後に開いたフォルダパスを保存</summary>
        private void SaveLastFolderSettings(XmlDocument xmldoc, XmlElement root)
        {
            XmlElement folderNode = xmldoc.CreateElement("lastFolder");
            XmlAttribute pathAttr = xmldoc.CreateAttribute("path");
            // A null current path is saved as empty, which LoadLastFolderSettings ignores, so
            // _lastFolderPath keeps its default.
            pathAttr.Value = ViewModel?.CurrentPath ?? string.Empty;
            folderNode.Attributes.Append(pathAttr);
            root.AppendChild(folderNode);
        }
        #endregion
    }
}
