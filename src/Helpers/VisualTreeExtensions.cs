using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace MapPhotoExplorer.Helpers
{
    /// <summary>
    /// ビジュアルツリーの探索
    /// </summary>
    public static class VisualTreeExtensions
    {
        /// <summary>
        /// Walks up from <paramref name="element"/> (itself included) to the first element of
        /// type T; text elements, which are not visuals, go up through the logical tree.
        /// </summary>
        public static T? GetParentOfType<T>(this DependencyObject _, DependencyObject? element) where T : DependencyObject
        {
            while (element != null)
            {
                if (element is T match)
                {
                    return match;
                }
                element = element is Visual or Visual3D
                    ? VisualTreeHelper.GetParent(element)
                    : LogicalTreeHelper.GetParent(element);
            }
            return null;
        }
    }
}
