/*
 * Keeps a back/forward history of visited folder paths and handles Back, Forward and Up. New
 * visits are appended through AddToNavigationHistory. Back and Forward move _currentHistoryIndex,
 * then call NavigateToPath with _isNavigatingFromHistory raised only for that call.
 * UpdateNavigationButtons turns the Can… checks into button states.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MapPhotoExplorer
{
    public partial class MainWindow : Window
    {
        // 履歴追加
        private void AddToNavigationHistory(string path)
        {
            if (string.IsNullOrEmpty(path)) return;

            // 同じパスが連続する場合は追加しない（表示中のフォルダの再読み込みでは進む履歴も残す）
            if (_currentHistoryIndex >= 0 &&
                _navigationHistory[_currentHistoryIndex] == path)
            {
                return;
            }

            // 現在位置より後の履歴を削除（新しいパス移動時）
            if (_currentHistoryIndex < _navigationHistory.Count - 1)
            {
                // A new path after going back drops the forward entries: history A, B, C at index
                // 0 plus D becomes A, D.
                _navigationHistory.RemoveRange(_currentHistoryIndex + 1,
                    _navigationHistory.Count - _currentHistoryIndex - 1);
            }

            _navigationHistory.Add(path);
            _currentHistoryIndex = _navigationHistory.Count - 1;

            // 履歴が長くなりすぎないように制限
            if (_navigationHistory.Count > 50)
            {
                // Cap of 50: the 51st entry drops the oldest and moves the index from 50 to 49, so
                // it still points at the new path.
                _navigationHistory.RemoveAt(0);
                _currentHistoryIndex--;
            }
        }

        // 戻るボタンクリックイベント
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            NavigateBack();
        }

        // 進むボタンクリックイベント
        private void ForwardButton_Click(object sender, RoutedEventArgs e)
        {
            NavigateForward();
        }

        // 上へボタンクリックイベント
        private void UpButton_Click(object sender, RoutedEventArgs e)
        {
            NavigateUp();
        }

        // 戻る
        private void NavigateBack()
        {
            if (!CanNavigateBack()) return;

            // The index moves before navigating, so the entry loaded is the previous one.
            _currentHistoryIndex--;
            string path = _navigationHistory[_currentHistoryIndex];

            // The finally clears the flag even if navigation throws, so later ordinary visits are
            // not taken for history moves.
            _isNavigatingFromHistory = true;
            try
            {
                ViewModel?.NavigateToPath(path);
            }
            finally
            {
                _isNavigatingFromHistory = false;
            }

            // Buttons are refreshed after each history move; NavigateUp does not refresh them
            // itself.
            UpdateNavigationButtons();
        }

        // 進む
        private void NavigateForward()
        {
            if (!CanNavigateForward()) return;

            _currentHistoryIndex++;
            string path = _navigationHistory[_currentHistoryIndex];

            _isNavigatingFromHistory = true;
            try
            {
                ViewModel?.NavigateToPath(path);
            }
            finally
            {
                _isNavigatingFromHistory = false;
            }

            UpdateNavigationButtons();
        }

        // 上へ
        private void NavigateUp()
        {
            if (!CanNavigateUp()) return;

            string currentPath = ViewModel?.CurrentPath;
            if (string.IsNullOrEmpty(currentPath)) return;

            try
            {
                string parentPath = Path.GetDirectoryName(currentPath);
                if (!string.IsNullOrEmpty(parentPath) && Directory.Exists(parentPath))
                {
                    ViewModel?.NavigateToPath(parentPath);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Error navigating up: " + ex.Message, ex);
            }
        }

        private bool CanNavigateBack()
        {
            // Index 0 is the oldest entry, so going back needs an index of at least 1.
            return _currentHistoryIndex > 0 && _navigationHistory.Count > 0;
        }

        private bool CanNavigateForward()
        {
            return _currentHistoryIndex < _navigationHistory.Count - 1;
        }

        private bool CanNavigateUp()
        {
            string currentPath = ViewModel?.CurrentPath;
            if (string.IsNullOrEmpty(currentPath))
                return false;

            try
            {
                string parentPath = Path.GetDirectoryName(currentPath);
                // A root folder has no parent, so GetDirectoryName yields null or empty and Up is
                // disabled; a parent that no longer exists also disables it.
                return !string.IsNullOrEmpty(parentPath) && Directory.Exists(parentPath);
            }
            catch
            {
                // Malformed paths make GetDirectoryName throw, and they are treated as having no
                // parent.
                return false;
            }
        }

        private void UpdateNavigationButtons()
        {
            BackButton.IsEnabled = CanNavigateBack();
            ForwardButton.IsEnabled = CanNavigateForward();
            UpButton.IsEnabled = CanNavigateUp();
        }
    }
}
