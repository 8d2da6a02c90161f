/*
 * Describes one quick-access folder entry by display name, path and kind, with an optional icon
 * that may stay null.
 */
using System.Windows.Media;

namespace MapPhotoExplorer.Models
{
    /// <summary>
    /// クイックアクセスに表示するフォルダ
    /// </summary>
    public class QuickAccessItem
    {
        public string Name { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
        public QuickAccessItemType Type { get; set; }
        public ImageSource? Icon { get; set; }
    }
}
