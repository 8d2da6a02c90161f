/*
 * Modal dialog that collects one latitude/longitude pair for a batch of files. The constructor
 * shows the file count and any prefilled coordinates. OK validates the text and only then sets
 * Latitude, Longitude and IsConfirmed, while Cancel leaves the coordinates at their defaults and
 * IsConfirmed false.
 */
using System.Windows;

namespace MapPhotoExplorer
{
    public partial class GpsBatchEditWindow : Window
    {
        public double Latitude { get; private set; }
        public double Longitude { get; private set; }
        public bool IsConfirmed { get; private set; }

        public GpsBatchEditWindow(int fileCount, double? defaultLatitude = null, double? defaultLongitude = null)
        {
            InitializeComponent();
            FileCountText.Text = LocalizationHelper.IsJapanese
                ? $"対象ファイル数: {fileCount}件"
                : $"Target files: {fileCount}";
            Title = LocalizationHelper.UI.EditGpsInfo;

            // Defaults are written with six decimals in the current culture, e.g. 35.6812 becomes
            // "35.681200"; TryParse reads them back with that same culture.
            if (defaultLatitude.HasValue)
                LatitudeTextBox.Text = defaultLatitude.Value.ToString("F6");
            if (defaultLongitude.HasValue)
                LongitudeTextBox.Text = defaultLongitude.Value.ToString("F6");
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in a fixed order: parse latitude, parse longitude, then the two ranges.
            // The first failure shows one message and returns, so the dialog stays open with
            // nothing stored.
            if (!double.TryParse(LatitudeTextBox.Text, out var lat))
            {
                ShowError(LocalizationHelper.JpEn(
                    "緯度の値が正しくありません。",
                    "Invalid latitude value."));
                return;
            }
            if (!double.TryParse(LongitudeTextBox.Text, out var lon))
            {
                ShowError(LocalizationHelper.JpEn(
                    "経度の値が正しくありません。",
                    "Invalid longitude value."));
                return;
            }
            // Bounds are inclusive: 90 and -180 pass, 90.0001 fails.
            if (lat < -90 || lat > 90)
            {
                ShowError(LocalizationHelper.JpEn(
                    "緯度は-90～90の範囲で入力してください。",
                    "Latitude must be between -90 and 90."));
                return;
            }
            if (lon < -180 || lon > 180)
            {
                ShowError(LocalizationHelper.JpEn(
                    "経度は-180～180の範囲で入力してください。",
                    "Longitude must be between -180 and 180."));
                return;
            }
            Latitude = lat;
            Longitude = lon;
            IsConfirmed = true;
            // Setting DialogResult works only when the window was opened with ShowDialog, and it
            // makes that call return true.
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            IsConfirmed = false;
            DialogResult = false;
            Close();
        }

        private void ShowError(string message)
        {
            MessageBox.Show(message, LocalizationHelper.ErrorMessages.Error,
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
