/*
 * Builds the settings dialog with its labels in the current language, a language list made from
 * the native names filtered to supported languages, and the owner's current API key. On OK it
 * writes a changed key back to the owner window and applies a changed language, setting the
 * matching flag so the caller can tell what to refresh once DialogResult is true.
 */
using System.Linq;
using System.Windows;

namespace MapPhotoExplorer
{
    /// <summary>
    /// 設定ダイアログ：表示言語（18 言語、国旗と母国語名で表示）と Google Maps API キー
    /// </summary>
    public partial class SettingsWindow : Window
    {
        private readonly MainWindow _owner;

        /// <summary>OK で API キーが変更された</summary>
        public bool ApiKeyChanged { get; private set; }

        /// <summary>OK で表示言語が変更された（SetUserLanguage で保存済み）</summary>
        public bool LanguageChanged { get; private set; }

        public SettingsWindow(MainWindow owner)
        {
            InitializeComponent();
            _owner = owner;
            Owner = owner;

            Title = LocalizationHelper.UI.Settings;
            GeneralTab.Header = LocalizationHelper.UI.TabGeneral;
            MapTab.Header = LocalizationHelper.UI.TabMap;
            LanguageLabel.Text = LocalizationHelper.UI.Language;
            ApiKeyLabel.Text = LocalizationHelper.JpEn("Google Maps API キー", "Google Maps API key");
            OkButton.Content = LocalizationHelper.UI.OK;
            CancelButton.Content = LocalizationHelper.UI.Cancel;

            // Only languages found in both NativeLanguageNames and SupportedLanguages are offered;
            // a language with no LanguageToCountryCode entry gets that dictionary's default value
            // from GetValueOrDefault.
            var languages = LocalizationHelper.NativeLanguageNames
                .Where(entry => LocalizationHelper.SupportedLanguages.Contains(entry.Key))
                .Select(entry => new LanguageDisplayItem(entry.Key, LocalizationHelper.LanguageToCountryCode.GetValueOrDefault(entry.Key), entry.Value))
                .ToList();
            LanguageComboBox.ItemsSource = languages;
            // If the current language is not in the list, FirstOrDefault gives null and nothing is
            // selected.
            LanguageComboBox.SelectedItem = languages.FirstOrDefault(l => l.Code == LocalizationHelper.CurrentLanguage);
            ApiKeyTextBox.Text = owner.googleMapsApiKey;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // The key is trimmed before comparing, so spaces typed around the existing key do not
            // count as a change.
            string apiKey = ApiKeyTextBox.Text.Trim();
            if (apiKey != _owner.googleMapsApiKey)
            {
                _owner.googleMapsApiKey = apiKey;
                ApiKeyChanged = true;
            }

            // The pattern match skips the language step when nothing is selected.
            if (LanguageComboBox.SelectedItem is LanguageDisplayItem language && language.Code != LocalizationHelper.CurrentLanguage)
            {
                LocalizationHelper.SetUserLanguage(language.Code);
                LanguageChanged = true;
            }

            DialogResult = true;
        }
    }
}
