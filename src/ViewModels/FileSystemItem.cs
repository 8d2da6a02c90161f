using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;

namespace MapPhotoExplorer.ViewModels
{
    /// <summary>
    /// フォルダツリーの 1 ノード。
    /// A folder node loads its subfolders the first time it is expanded; until then it holds one
    /// placeholder child so the tree shows an expander. The PC node (FullPath "PC"), the Quick
    /// access root (FullPath "") and the separator get their children from MainViewModel.
    /// </summary>
    public class FileSystemItem : INotifyPropertyChanged
    {
        private string _name = string.Empty;
        private string _fullPath = string.Empty;
        private bool _isDirectory;
        private ImageSource? _icon;
        private bool _isExpanded;
        private bool _isSelected;
        private ObservableCollection<FileSystemItem> _children = new();
        private FileSystemItem? _placeholder;
        private bool _loadStarted;
        private readonly TaskCompletionSource _childrenLoaded = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged(string propertyName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public string Name
        {
            get => _name;
            set { _name = value; OnPropertyChanged(nameof(Name)); }
        }

        public string FullPath
        {
            get => _fullPath;
            set { _fullPath = value; OnPropertyChanged(nameof(FullPath)); AddPlaceholderIfLoadable(); }
        }

        public bool IsDirectory
        {
            get => _isDirectory;
            set { _isDirectory = value; OnPropertyChanged(nameof(IsDirectory)); AddPlaceholderIfLoadable(); }
        }

        public ImageSource? Icon
        {
            get => _icon;
            set { _icon = value; OnPropertyChanged(nameof(Icon)); }
        }

        public bool IsQuickAccessItem { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        /// <summary>展開されると、まだ読み込んでいないサブフォルダを読み込む</summary>
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded == value) return;
                _isExpanded = value;
                OnPropertyChanged(nameof(IsExpanded));
                if (value && IsLoadable && !_loadStarted)
                {
                    _ = LoadChildrenAsync();
                }
            }
        }

        public ObservableCollection<FileSystemItem> Children
        {
            get => _children;
            private set { _children = value; OnPropertyChanged(nameof(Children)); }
        }

        /// <summary>実在のフォルダパスを持ち、子フォルダを自分で読み込むノードか</summary>
        private bool IsLoadable => IsDirectory && !string.IsNullOrEmpty(FullPath) && FullPath != "PC";

        /// <summary>子ノードを読み込まずにそのまま設定する（クイックアクセスなど）</summary>
        public void SetChildrenDirect(ObservableCollection<FileSystemItem> children)
        {
            _loadStarted = true;
            _placeholder = null;
            Children = children;
            _childrenLoaded.TrySetResult();
        }

        /// <summary>
        /// Completes when the subfolders that expanding the node started loading are in. Nodes
        /// that do not load their own children, or have not started, are complete at once.
        /// </summary>
        public Task WaitForChildrenLoadedAsync()
            => IsLoadable && _loadStarted ? _childrenLoaded.Task : Task.CompletedTask;

        private void AddPlaceholderIfLoadable()
        {
            if (IsLoadable && !_loadStarted && _placeholder == null && Children.Count == 0)
            {
                _placeholder = new FileSystemItem { Name = LocalizationHelper.UI.Loading };
                Children.Add(_placeholder);
            }
        }

        /// <summary>
        /// Reads the subfolders on a worker thread and puts them in on the calling (UI) thread.
        /// Hidden and system folders are left out, as Explorer does; an unreadable folder gets
        /// no children.
        /// </summary>
        private async Task LoadChildrenAsync()
        {
            _loadStarted = true;
            string path = FullPath;
            string[] folders;
            try
            {
                folders = await Task.Run(() => new DirectoryInfo(path).EnumerateDirectories()
                    .Where(d => (d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                    .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(d => d.FullName)
                    .ToArray());
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Could not read subfolders of {path}: {ex.Message}", ex);
                folders = Array.Empty<string>();
            }

            if (_placeholder != null)
            {
                Children.Remove(_placeholder);
                _placeholder = null;
            }
            foreach (string folder in folders)
            {
                Children.Add(new FileSystemItem
                {
                    Name = Path.GetFileName(folder),
                    FullPath = folder,
                    IsDirectory = true,
                    Icon = SystemIconHelper.GetDirectoryIcon(folder)
                });
            }
            _childrenLoaded.TrySetResult();
        }
    }
}
