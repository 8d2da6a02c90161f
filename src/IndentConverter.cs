/*
 * Turns a TreeViewItem into a left indent that grows by IndentSize for each TreeViewItem above it
 * in the visual tree. Any other bound value gets no indent, and converting back is not supported.
 */
namespace MapPhotoExplorer;

public class IndentConverter : System.Windows.Data.IValueConverter
{
    private const double IndentSize = 19.0;

    /// <summary>
    /// The converter keeps no state, so this one shared instance can serve every binding that needs
    /// it.
    /// </summary>
    public static readonly IndentConverter Instance = new IndentConverter();

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is System.Windows.Controls.TreeViewItem item)
        {
            var depth = GetDepth(item);
            // Example: an item nested inside two other items has depth 2, which gives 2 × 19 = 38.
            return depth * IndentSize;
        }
        return 0.0;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    private static int GetDepth(System.Windows.Controls.TreeViewItem item)
    {
        int depth = 0;
        var parent = GetParent(item);
        while (parent != null)
        {
            depth++;
            item = parent;
            parent = GetParent(item);
        }
        return depth;
    }

    /// <summary>
    /// Skips the template visuals that sit between one item and the next, and returns null once the
    /// top of the tree is passed.
    /// </summary>
    private static System.Windows.Controls.TreeViewItem? GetParent(System.Windows.Controls.TreeViewItem item)
    {
        var parent = System.Windows.Media.VisualTreeHelper.GetParent(item);
        while (parent != null && !(parent is System.Windows.Controls.TreeViewItem))
        {
            parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
        }
        return parent as System.Windows.Controls.TreeViewItem;
    }
}
