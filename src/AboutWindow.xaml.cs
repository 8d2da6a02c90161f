/*
 * Shows the running assembly's name and version in this window, with a Japanese or English title
 * and version label taken from LocalizationHelper.
 */
using System.Reflection;
using System.Windows;

namespace MapPhotoExplorer
{
    /// <summary>
    /// バージョン情報ダイアログ（製品名とバージョン）
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            AssemblyName assembly = Assembly.GetExecutingAssembly().GetName();
            Title = LocalizationHelper.UI.About;
            ProductNameText.Text = assembly.Name;
            VersionText.Text = LocalizationHelper.JpEn("バージョン ", "Version ") + assembly.Version;
        }
    }
}
