/*
 * Keeps the file list's optional columns in step with the view model, fills them in the
 * background, and tears the window down on close. Each toggle handler here flips one view-model
 * flag, rebinds the list view and restarts the column load, cancelling the previous load through a
 * shared cancellation source. Both loaders walk a snapshot of the file items on a worker thread,
 * one file at a time, and post each result back to the UI thread. There the item is looked up
 * again by full path, and the result is dropped once the token is cancelled. Closing flushes
 * pending settings, unhooks handlers and disposes the view model and map view. Activation prunes
 * cut files that have left the shown folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
namespace MapPhotoExplorer
{
	public partial class MainWindow : Window
	{
		#region 表示ヘッダートグル処理（Image/Video共通）

		/// <summary>
		/// Rebinds the list to the view model's detail view and restarts the column load. Cancel
		/// must run before the source is replaced, so the running load's token is the one
		/// signalled. The previous task is handed to LoadPhotoColumnsAsync so the new load can
		/// follow it.
		/// </summary>
		private void UpdateListViewForHeaderChange()
		{
			// With no view model there is nothing to rebind, and the running load is left as it
			// is.
			if (ViewModel == null) return;
			
			// ListView の表示を更新
			FileListView.View = ViewModel.DetailView;
			
			// 画像の横幅・縦幅・解像度 は MetadataExtractor ではなく Magick.NET から取得するため、
			// ヘッダートグル変更時に明示的に読み込みを開始する。撮影日時などのメタデータも同じ読み込みで取得する。
			// The running column load is stopped and this one follows it, so two toggles never
			// run Magick.NET side by side.
			_photoColumnsCts.Cancel();
			_photoColumnsCts = new System.Threading.CancellationTokenSource();
			// The task is stored so the next toggle can chain after this one.
			_photoColumnsLoad = LoadPhotoColumnsAsync(_photoColumnsLoad, _photoColumnsCts.Token);
		}

		// 撮影日時の表示切り替え
		private void PhotoTakenDateMenuItem_Click(object sender, RoutedEventArgs e)
		{
			// This is the same pattern as the other toggles: it is ignored while the view model is
			// null, and otherwise it flips one flag, then rebinds and reloads.
			if (ViewModel != null)
			{
				ViewModel.ShowPhotoTakenDate = !ViewModel.ShowPhotoTakenDate;
				// ListView の新規バインド時点でセルに反映させる
				UpdateListViewForHeaderChange();
			}
		}

		// 緯度の表示切り替え
		private void LatitudeMenuItem_Click(object sender, RoutedEventArgs e)
		{
			if (ViewModel != null)
			{
				ViewModel.ShowLatitude = !ViewModel.ShowLatitude;
				// ListView の新規バインド時点でセルに反映させる
				UpdateListViewForHeaderChange();
			}
		}

		// 経度の表示切り替え
		private void LongitudeMenuItem_Click(object sender, RoutedEventArgs e)
		{
			if (ViewModel != null)
			{
				ViewModel.ShowLongitude = !ViewModel.ShowLongitude;
				// ListView の新規バインド時点でセルに反映させる
				UpdateListViewForHeaderChange();
			}
		}

		// 住所の表示切り替え
		private void AddressMenuItem_Click(object sender, RoutedEventArgs e)
		{
			if (ViewModel != null)
			{
				ViewModel.ShowAddress = !ViewModel.ShowAddress;
				// ListView の新規バインド時点でセルに反映させる
				UpdateListViewForHeaderChange();
			}
		}
		
		// タイトルの表示切り替え
		private void TitleMenuItem_Click(object sender, RoutedEventArgs e)
		{
			if (ViewModel != null)
			{
				ViewModel.ShowTitle = !ViewModel.ShowTitle;
				// ListView の新規バインド時点でセルに反映させる
				UpdateListViewForHeaderChange();
			}
		}
		
		// 撮影方向の表示切り替え
		private void PhotoDirectionMenuItem_Click(object sender, RoutedEventArgs e)
		{
			if (ViewModel != null)
			{
				ViewModel.ShowPhotoDirection = !ViewModel.ShowPhotoDirection;
				// ListView の新規バインド時点でセルに反映させる
				UpdateListViewForHeaderChange();
			}
		}

		/// <summary>
		/// Pushes the ten Show flags onto both the main menu and the image-area context menu, so
		/// every check mark matches the view model.
		/// </summary>
		private void UpdateHeaderDisplayMenuState()
		{
			if (ViewModel == null) return;
			
			// メインメニューのチェック状態を同期
			ImageWidthMenuItem.IsChecked = ViewModel.ShowImageWidth;
			ImageHeightMenuItem.IsChecked = ViewModel.ShowImageHeight;
			HorizontalResolutionMenuItem.IsChecked = ViewModel.ShowHorizontalResolution;
			VerticalResolutionMenuItem.IsChecked = ViewModel.ShowVerticalResolution;
			PhotoTakenDateMenuItem.IsChecked = ViewModel.ShowPhotoTakenDate;
			LatitudeMenuItem.IsChecked = ViewModel.ShowLatitude;
			LongitudeMenuItem.IsChecked = ViewModel.ShowLongitude;
			AddressMenuItem.IsChecked = ViewModel.ShowAddress;
			TitleMenuItem.IsChecked = ViewModel.ShowTitle;
			PhotoDirectionMenuItem.IsChecked = ViewModel.ShowPhotoDirection;
			
			// 画像エリアのコンテキストメニューのチェック状態を同期
			ViewImageWidthMenuItem.IsChecked = ViewModel.ShowImageWidth;
			ViewImageHeightMenuItem.IsChecked = ViewModel.ShowImageHeight;
			ViewHorizontalResolutionMenuItem.IsChecked = ViewModel.ShowHorizontalResolution;
			ViewVerticalResolutionMenuItem.IsChecked = ViewModel.ShowVerticalResolution;
			ViewPhotoTakenDateMenuItem.IsChecked = ViewModel.ShowPhotoTakenDate;
			ViewLatitudeMenuItem.IsChecked = ViewModel.ShowLatitude;
			ViewLongitudeMenuItem.IsChecked = ViewModel.ShowLongitude;
			ViewAddressMenuItem.IsChecked = ViewModel.ShowAddress;
			ViewTitleMenuItem.IsChecked = ViewModel.ShowTitle;
			ViewPhotoDirectionMenuItem.IsChecked = ViewModel.ShowPhotoDirection;
		}

		/// <summary>
		/// Fills pixel width, height and resolution only for files whose width and height are both
		/// still zero, so rows already measured are skipped on later reloads. Exceptions from
		/// building the list or from the worker are logged rather than thrown, so awaiting this
		/// never faults.
		/// </summary>
		private async Task LoadImageMetadataForVisibleItems(System.Threading.CancellationToken token = default)
		{
			try
			{
				if (ViewModel == null) return;

				// 画像ファイルの拡張子
				var imageExtensions = new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tiff", ".heic", ".heif" };
				// The snapshot is taken with ToList before the worker starts, so the worker does
				// not enumerate the live collection. The extension match ignores case through
				// ToLower, e.g. "IMG.JPG" gives ".jpg". Video files count whatever their
				// extension.
				var itemsToProcess = ViewModel.FileItems
					.Where(item => !item.IsDirectory && 
					              item.ImageWidth == 0 && 
					              item.ImageHeight == 0 &&
					              (imageExtensions.Contains(Path.GetExtension(item.FullPath).ToLower()) ||
					               VideoFileHelper.IsVideoFile(item.FullPath)))
					.Select(item => (item, item.FullPath))
					.ToList();

				// Magick.NET は同時複数スレッドでの操作が不安定なので、順次処理する
				await Task.Run(() =>
				{
					foreach (var entry in itemsToProcess)
					{
						// 一覧が替わったら止める
						if (token.IsCancellationRequested) break;
						try
						{
							// Videos keep 0 for both resolutions, since only their pixel size is
							// read.
							double hRes = 0, vRes = 0;
							if (VideoFileHelper.IsVideoFile(entry.FullPath))
							{
								var exif = new ExifClass(entry.FullPath);
								// A video whose width or height cannot be read gets no update and
								// stays at zero, so it is tried again on the next load.
								if (!TryParsePixelValue(exif.ImageWidth, out var width) ||
								    !TryParsePixelValue(exif.ImageHeight, out var height))
								{
									continue;
								}

								// BeginInvoke does not wait, so the worker moves on while the UI
								// applies earlier results. The item is found again by path because
								// the list may have been replaced in the meantime.
								Application.Current.Dispatcher.BeginInvoke(new Action(() =>
								{
									var item = ViewModel.FileItems.FirstOrDefault(i => i.FullPath == entry.FullPath);
									if (item == null || token.IsCancellationRequested) return;

									item.ImageWidth = width;
									item.ImageHeight = height;
									item.HorizontalResolution = hRes;
									item.VerticalResolution = vRes;
								}));
								continue;
							}

							using var image = new ImageMagick.MagickImage();
							// Ping reads image properties without decoding the pixels, which keeps
							// this cheap for large files.
							image.Ping(entry.FullPath);
							var pingWidth = (int)image.Width;
							var pingHeight = (int)image.Height;
							// The density X and Y are stored as read, in whatever units the file
							// declares.
							hRes = image.Density.X;
							vRes = image.Density.Y;

							// 値が取得できたら UI スレッドで反映
							Application.Current.Dispatcher.BeginInvoke(new Action(() =>
							{
								var item = ViewModel.FileItems.FirstOrDefault(i => i.FullPath == entry.FullPath);
								if (item != null && !token.IsCancellationRequested)
								{
									item.ImageWidth = pingWidth;
									item.ImageHeight = pingHeight;
									item.HorizontalResolution = hRes;
									item.VerticalResolution = vRes;
								}
							}));
						}
						catch (Exception ex)
						{
							AppLogger.Warn($"Error loading image metadata for {entry.FullPath}: {ex.Message}", ex);
						}
					}
				});
			}
			catch (Exception ex)
			{
				AppLogger.Warn($"Error in LoadImageMetadataForVisibleItems: {ex.Message}", ex);
			}
		}

		/// <summary>
		/// Uses only the leading digits, e.g. "1920 pixels" gives 1920. Null, "", "px1920", "0" and
		/// a digit run too large for int all return false with pixels at 0.
		/// </summary>
		private static bool TryParsePixelValue(string value, out int pixels)
		{
			pixels = 0;
			if (string.IsNullOrEmpty(value)) return false;

			var digits = new string(value.TakeWhile(char.IsDigit).ToArray());
			return int.TryParse(digits, out pixels) && pixels > 0;
		}

		/// <summary>
		/// ExifTool で JSON 情報を読み込み、ListView 上の全項目の EXIF 情報を更新する。
		/// 表示される/されないに関わらず、全行の情報を更新するが、
		/// 表示順や列表示は影響を受けない。
		/// 取得結果は FileItem.ExifInfo を通じて ListView に反映される。
		/// </summary>
		private async Task LoadExifMetadataForVisibleItems(System.Threading.CancellationToken token = default)
		{
			try
			{
				if (ViewModel == null) return;

				// 現在のヘッダー設定を取得
				bool needPhotoTakenDate = ViewModel.ShowPhotoTakenDate;
				bool needGpsInfo = ViewModel.ShowLatitude || ViewModel.ShowLongitude;
				bool needAddress = ViewModel.ShowAddress;
				bool needTitle = ViewModel.ShowTitle;
				bool needDirection = ViewModel.ShowPhotoDirection;

				// 何も必要ない場合は早期リターン
				if (!needPhotoTakenDate && !needGpsInfo && !needAddress && !needTitle && !needDirection)
					return;

				var imageExtensions = new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tiff", ".heic", ".heif" };
				// Unlike the pixel loader, rows that already have EXIF data are not skipped, so
				// each reload reads every image and video again.
				var itemsToProcess = ViewModel.FileItems
					.Where(item => !item.IsDirectory && 
					              (imageExtensions.Contains(Path.GetExtension(item.FullPath).ToLower()) ||
					               VideoFileHelper.IsVideoFile(item.FullPath)))
					.Select(item => (item, item.FullPath))
					.ToList();

				// 処理対象がない場合は早期リターン
				if (!itemsToProcess.Any())
					return;

				// One service instance serves the whole run on the worker thread.
				var ffmpegService = new FFmpegMetadataService();

				await Task.Run(() =>
				{
					foreach (var entry in itemsToProcess)
					{
						// 一覧が替わったら止める
						if (token.IsCancellationRequested) break;
						try
						{
							VideoFileHelper.VideoMetadata metadata;
							// Videos go through ExifTool, and every other matched file is read by
							// FFmpegMetadataService.
							if (VideoFileHelper.IsVideoFile(entry.FullPath))
							{
								// Without the service the file is logged and skipped, and its
								// ExifInfo stays as it was.
								if (_exifToolService == null)
								{
									AppLogger.Error($"ExifTool service not initialized for {entry.FullPath}");
									continue;
								}
								
								// 1回の ExifTool 呼び出しで全タグのJSONを取得
								var allTagsJson = _exifToolService.GetAllMetadataAsJson(entry.FullPath);
								
								// 各フィールドを個別のタグ群から抽出
								string photoDateStr = _exifToolService.ExtractFieldFromJson(allTagsJson, MetadataConstants.ExifTagGroup.PhotoTakenDate) ?? "";
								string latStr = _exifToolService.ExtractFieldFromJson(allTagsJson, MetadataConstants.ExifTagGroup.Latitude) ?? "";
								string lonStr = _exifToolService.ExtractFieldFromJson(allTagsJson, MetadataConstants.ExifTagGroup.Longitude) ?? "";
								string address = _exifToolService.ExtractFieldFromJson(allTagsJson, MetadataConstants.ExifTagGroup.Address) ?? "";
								string title = _exifToolService.ExtractFieldFromJson(allTagsJson, MetadataConstants.ExifTagGroup.Title) ?? "";
								string direction = _exifToolService.ExtractFieldFromJson(allTagsJson, MetadataConstants.ExifTagGroup.Direction) ?? "";
								// A position counts only when both coordinates are present and
								// both parse. If either parse fails, the row shows no position.
								bool hasGps = !string.IsNullOrEmpty(latStr) && !string.IsNullOrEmpty(lonStr);
								double latitude = 0, longitude = 0;
								
								// GPS 座標を Decimal に変換
								if (hasGps)
								{
									if (CoordinateConverter.TryParseCoordinateValue(latStr, out latitude) &&
									    CoordinateConverter.TryParseCoordinateValue(lonStr, out longitude))
									{
										hasGps = true;
									}
									else
									{
										hasGps = false;
									}
								}
								
								// 撮影日時を文字列に変換
								DateTime? photoDate = null;
								// The regex turns only the date part's colons into slashes, e.g.
								// "2024:01:01 12:00:00" becomes "2024/01/01 12:00:00", which the
								// invariant culture can parse. A value that does not parse leaves
								// the date null.
								if (!string.IsNullOrEmpty(photoDateStr))
								{
									// ExifTool の出力形式: "2024:01:01 12:00:00"
									if (DateTime.TryParse(Regex.Replace(photoDateStr, @"^(\d{4}):(\d{2}):(\d{2})", "$1/$2/$3"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsedDate))
									{
										photoDate = parsedDate;
									}
								}
								
								// VideoMetadata を構築
								metadata = new VideoFileHelper.VideoMetadata(
									HasGpsInfo: hasGps,
									Latitude: latitude,
									Longitude: longitude,
									RecordingDateTime: photoDate,
									Address: address,
									FileName: "",
									Title: title,
									Direction: direction
								);
							}
							else
							{
								// FFmpeg で情報を取得
								metadata = ffmpegService.GetMetadata(entry.FullPath);
							}
							
							// The date is written back in the colon form, so a parsed 2024/01/01
							// 12:00 shows as "2024:01:01 12:00:00". A missing date becomes an
							// empty string.
							var exifInfo = new ExifInfo
							{
								HasGpsInfo = metadata.HasGpsInfo,
								Latitude = metadata.Latitude,
								Longitude = metadata.Longitude,
								PhotoTakenDate = metadata.RecordingDateTime?.ToString("yyyy:MM:dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) ?? "",
								Address = metadata.Address,
								Title = metadata.Title,
								Direction = metadata.Direction
							};

							// Applied on the UI thread, where the item is looked up by path again
							// and skipped once the load is cancelled.
							Application.Current.Dispatcher.BeginInvoke(() =>
							{
								var item = ViewModel.FileItems.FirstOrDefault(i => i.FullPath == entry.FullPath);
								if (item != null && !token.IsCancellationRequested)
								{
									item.ExifInfo = exifInfo;
									// 住所列の表示中は、位置のある写真の住所を取得
									if (ViewModel.ShowAddress && exifInfo.HasGpsInfo && string.IsNullOrEmpty(item.Address))
									{
										// The address lookup is not awaited. It starts only while
										// the address column is shown, and only for rows that have
										// a position but no address yet.
										_ = LoadAddressForItem(item);
									}
								}
							});
						}
						catch (Exception ex)
						{
							AppLogger.Warn($"Error loading EXIF metadata for {entry.FullPath}: {ex.Message}", ex);
						}
					}
				});
			}
			catch (Exception ex)
			{
				AppLogger.Warn($"Error in LoadExifMetadataForVisibleItems: {ex.Message}", ex);
			}
		}

		#endregion

		#region ViewModel イベントハンドラー

		/// <summary>
		/// Teardown runs in order: stop clipboard monitoring, unhook window and view-model
		/// handlers, cancel the selection token source, dispose the view model, flush settings,
		/// then dispose the map view. Each of the last three steps catches and logs its own
		/// failure, so the rest still runs and base.OnClosed is reached.
		/// </summary>
		protected override void OnClosed(EventArgs e)
		{
			// クリップボード監視を停止
			_clipboardData.StopMonitoring();
			
			// イベントハンドラーを解除
			PreviewGotKeyboardFocus -= MainWindow_PreviewGotKeyboardFocus;
			FileListView.SelectionChanged -= FileListView_SelectionChanged;
			FileListView.PreviewMouseLeftButtonDown -= FileListView_PreviewMouseLeftButtonDown;
			FileListView.ContextMenuOpening -= FileListView_ContextMenuOpening;
			ExplorerTree.ContextMenuOpening -= ExplorerTree_ContextMenuOpening;
			ExplorerTree.SelectedItemChanged -= ExplorerTree_SelectedItemChangedForEdit;
			
			// ViewModel関連のイベントハンドラーを解除
			if (ViewModel != null)
			{
				ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
				ViewModel.FileItems.CollectionChanged -= FileItems_CollectionChanged;
				ViewModel.GpsLoadingProgress -= ViewModel_GpsLoadingProgress;
				ViewModel.GpsLoadingCompleted -= ViewModel_GpsLoadingCompleted;
			}
			
			// CancellationTokenSourceを解放
			_selectionChangedCts?.Cancel();
			_selectionChangedCts?.Dispose();
			_selectionChangedCts = null;
			
			// ViewModelを解放
			if (ViewModel is IDisposable disposableVM) {
				try {
					disposableVM.Dispose();
				} catch (Exception ex) {
					AppLogger.Warn($"Error disposing ViewModel: {ex.Message}", ex);
				}
			}

			// 終了直前にスケジュール済みの設定保存を確定させる
			try
			{
				// The scheduler is flushed here as well as in Window_Closing, so a save scheduled
				// between the two events is still written.
				_settingsScheduler.Flush();
			}
			catch (Exception ex)
			{
				AppLogger.Warn($"Error flushing settings scheduler: {ex.Message}", ex);
			}
			
			// WebView2リソースを解放
			try {
				if (_mapWebView != null) {
					// The handler is removed before disposal and the field is nulled, so no later
					// code reaches the disposed control.
					_mapWebView.NavigationCompleted -= MapWebView_NavigationCompleted;
					_mapWebView.Dispose();
					_mapWebView = null;
				}
			} catch (Exception ex) {
				AppLogger.Warn($"Error disposing WebView2: {ex.Message}", ex);
			}
			
			base.OnClosed(e);
		}

		/// <summary>
		/// This runs before OnClosed; both methods flush the scheduler.
		/// </summary>
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// ウィンドウクローズ時にビュー設定を保存（リサイズ終了時に保存していない場合）
			// 予約済みの保存が同じファイルへ同時に書かないよう、先に済ませる
			_settingsScheduler.Flush();
			SaveSettings();
		}

		private void Window_Activated(object sender, EventArgs e)
		{
			// ウィンドウがアクティブになったときに、カットの場合のみ、ファイルが存在しない項目を削除
			// COPYの場合はWindows（移動先アプリ）が判断するため、FileMnagerでは何もしない
			if ((_clipboardData != null) && (_clipboardData.IsCut) && (_clipboardData.HasData()))
			{
				CheckAndRemoveMovedCutFiles();
			}
		}
		
		/// <summary>
		/// カットされたファイルで移動完了したファイルを検出して削除する
		/// </summary>
		private void CheckAndRemoveMovedCutFiles()
		{
			// Only clipboard items that sat directly in the shown folder are checked, and cut
			// items from other folders are left alone. An item that no longer exists is taken as
			// moved and removed from the list by path, e.g. cutting C:\a\x.jpg while viewing C:\a
			// and pasting it elsewhere removes x.jpg on the next activation.
			try
			{
				List<FileItem> clipboardItems = _clipboardData.GetData();
				
				if (clipboardItems == null || !clipboardItems.Any())
					return;
				
				string currentPath = ViewModel?.CurrentPath;
				var pathsToRemove = new List<string>();
				
				// With no current folder there is nothing to compare against, so nothing is
				// removed.
				if (string.IsNullOrEmpty(currentPath))
					return;
				
				foreach (FileItem item in clipboardItems)
				{
					// カットしたファイル（かつ現在のフォルダ内のファイル）をチェック
					if (string.Equals(Path.GetDirectoryName(item.FullPath), currentPath, StringComparison.OrdinalIgnoreCase))
					{
						// Folders and files are checked with the matching call, since File.Exists
						// is false for a folder.
						bool exists = item.IsDirectory ? 
							Directory.Exists(item.FullPath) : 
							File.Exists(item.FullPath);
						
						// ファイルが存在しない場合は、移動完了と判断して削除対象に追加
						if (!exists)
						{
							pathsToRemove.Add(item.FullPath);
						}
					}
				}
				
				// 移動完了と判断したファイルのパスをリストから削除
			if (pathsToRemove.Count > 0)
			{
				if (ViewModel != null)
				{
					ViewModel.RemoveFileItemsByPaths(pathsToRemove);
					
					// カットしたファイルのクリップボードデータが無効になったかどうかを判定
					// クリップボードから移動可能なファイルが0個になった場合はクリアする
					if (!_clipboardData.HasValidData())
					{
						_clipboardData.Clear();
					}
				}
			}
			}
			catch (Exception ex)
			{
				// Errors are only logged, so window activation does not fail because of this
				// check.
				AppLogger.Warn($"CheckAndRemoveMovedCutFiles: エラー - {ex.Message}", ex);
			}
		}

		#endregion
	}
}
