/*
 * Copies or moves dropped files and folders into a destination folder, then brings the file list
 * in line with the result. ProcessDroppedFiles handles each source on its own, picking a free name
 * through GetUniqueFileName when the target exists and catching failures per item, so one bad file
 * does not stop the rest. It collects the paths that left or entered the folder shown in
 * ViewModel.CurrentPath and applies them to the view model in one pass at the end. It then selects
 * what arrived and reports failures in a single message box. RefreshCurrentDirectory instead
 * reloads the shown folder from disk.
 */
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using System.Text.Json;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Xmp;
using System.Security.Cryptography;
using ImageMagick;

namespace MapPhotoExplorer
{
    public partial class MainWindow : Window
    {
        #region Drag and Drop Operations

        /// <summary>
        /// isCopy chooses between copy and move. Disk work runs through Task.Run, while the view
        /// model and FileListView are touched only after the loop has finished.
        /// </summary>
        private async Task ProcessDroppedFiles(string[] files, string destinationPath, bool isCopy)
        {
            int successCount = 0;
            int failCount = 0;
            List<string> errors = new List<string>();
            List<string> addedPaths = new List<string>();
            List<string> removedPaths = new List<string>();

            foreach (string sourcePath in files)
            {
                try
                {
                    string fileName = System.IO.Path.GetFileName(sourcePath);
                    string destPath = System.IO.Path.Combine(destinationPath, fileName);

                    // The item is dropped onto the folder it already sits in. A move would change
                    // nothing, so it is skipped without being counted. A copy gets a numbered
                    // name: photo.jpg becomes photo (1).jpg, or photo (2).jpg when that exists
                    // too.
                    if (string.Equals(System.IO.Path.GetDirectoryName(sourcePath), destinationPath, StringComparison.OrdinalIgnoreCase))
                    {
                        if (!isCopy)
                            continue;

                        destPath = GetUniqueFileName(destPath);
                    }

                    // Any clash with an existing file or folder is resolved the same way, so an
                    // existing item is not overwritten. GetUniqueFileName returns the path
                    // unchanged when nothing is there.
                    if (File.Exists(destPath) || Directory.Exists(destPath))
                    {
                        destPath = GetUniqueFileName(destPath);
                    }

                    if (Directory.Exists(sourcePath))
                    {
                        if (isCopy)
                        {
                            await Task.Run(() => CopyDirectory(sourcePath, destPath));
                        }
                        else
                        {
                            // Directory.Move は別のドライブへは移せないので、コピーしてから元を削除する
                            if (string.Equals(System.IO.Path.GetPathRoot(sourcePath), System.IO.Path.GetPathRoot(destPath), StringComparison.OrdinalIgnoreCase))
                                await Task.Run(() => Directory.Move(sourcePath, destPath));
                            else
                                await Task.Run(() => { CopyDirectory(sourcePath, destPath); Directory.Delete(sourcePath, true); });
                            // Only sources from the shown folder are recorded, because only those
                            // have rows in the list to remove.
                            if (string.Equals(System.IO.Path.GetDirectoryName(sourcePath), ViewModel?.CurrentPath, StringComparison.OrdinalIgnoreCase))
                                removedPaths.Add(sourcePath);
                        }
                    }
                    else if (File.Exists(sourcePath))
                    {
                        if (isCopy)
                        {
                            await Task.Run(() => File.Copy(sourcePath, destPath, false));
                        }
                        else
                        {
                            await Task.Run(() => File.Move(sourcePath, destPath));
                            if (string.Equals(System.IO.Path.GetDirectoryName(sourcePath), ViewModel?.CurrentPath, StringComparison.OrdinalIgnoreCase))
                                removedPaths.Add(sourcePath);
                        }
                    }

                    // Items join the list only when the drop target is the shown folder. destPath
                    // carries any numbered name, so the new row matches the disk.
                    if (string.Equals(destinationPath, ViewModel?.CurrentPath, StringComparison.OrdinalIgnoreCase))
                        addedPaths.Add(destPath);
                    successCount++;
                }
                catch (Exception ex)
                {
                    failCount++;
                    errors.Add($"{System.IO.Path.GetFileName(sourcePath)}: {ex.Message}");
                    AppLogger.Warn($"ProcessDroppedFiles error for {sourcePath}: {ex.Message}", ex);
                }
            }

            // Removals are applied before additions, each as one batch rather than file by file.
            if (ViewModel != null)
            {
                if (removedPaths.Count > 0)
                    ViewModel.RemoveFileItemsByPaths(removedPaths);

                var addedItems = new List<FileItem>();
                if (addedPaths.Count > 0)
                    addedItems = ViewModel.AddFileItemsFromPaths(addedPaths);
                if (addedItems.Count > 0)
                {
                    // The new rows replace the current selection, and the first one is scrolled
                    // into view.
                    FileListView.SelectedItems.Clear();
                    foreach (var item in addedItems)
                    {
                        FileListView.SelectedItems.Add(item);
                    }
                    FileListView.ScrollIntoView(addedItems[0]);
                }
            }

            if (failCount > 0)
            {
                // The message lists at most five errors. With eight failures it shows five lines,
                // then a line saying three more.
                string errorMessage = string.Join("\n", errors.Take(5));
                if (errors.Count > 5)
                {
                    errorMessage += $"\n... {LocalizationHelper.JpEn("他", "and")} {errors.Count - 5} {LocalizationHelper.JpEn("件", "more")}";
                }
                MessageBox.Show(LocalizationHelper.JpEn("一部のファイルの処理に失敗しました: ", "Some files failed to process: ") + "\n\n" + errorMessage, LocalizationHelper.JpEn("警告", "Warning"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Returns the path as given when nothing exists there or when it has no directory part.
        /// Otherwise it tries name (1).ext, name (2).ext and so on until one is free, so report.pdf
        /// becomes report (3).pdf when (1) and (2) are taken. Folders are split the same way, so a
        /// folder named v1.2 becomes v1 (1).2.
        /// </summary>
        private string GetUniqueFileName(string path)
        {
            if (!File.Exists(path) && !Directory.Exists(path))
                return path;

            string? directory = System.IO.Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(directory)) return path;

            string filenameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(path);
            string extension = System.IO.Path.GetExtension(path);
            int counter = 1;

            string newPath;
            do
            {
                string newFilename = $"{filenameWithoutExt} ({counter}){extension}";
                newPath = System.IO.Path.Combine(directory, newFilename);
                counter++;
            }
            while (File.Exists(newPath) || Directory.Exists(newPath));

            return newPath;
        }

        private void RefreshCurrentDirectory()
        {
            // Does nothing without a view model or a current path; otherwise LoadFiles rebuilds
            // the list from disk.
            if (ViewModel != null && !string.IsNullOrEmpty(ViewModel.CurrentPath))
            {
                ViewModel.LoadFiles(ViewModel.CurrentPath);
            }
        }

        #endregion
    }
}
