/*
 * Immutable entry for a language list whose flag image is resolved once, in the constructor;
 * ToString returns DisplayName so a control without a template still shows the name.
 */
using System.Windows;
using System.Windows.Media.Imaging;

namespace MapPhotoExplorer
{
    public class LanguageDisplayItem
    {
        public string Code { get; }
        public string? CountryCode { get; }
        public string DisplayName { get; }
        public BitmapSource? FlagSource { get; }
        public Visibility FlagVisibility { get; }

        public LanguageDisplayItem(string code, string? countryCode, string displayName)
        {
            Code = code;
            CountryCode = countryCode;
            DisplayName = displayName;
            // Any non-empty code yields a bitmap, because unknown codes get the gray fallback, so
            // the flag is collapsed only when no country code is given.
            if (!string.IsNullOrEmpty(countryCode))
            {
                FlagSource = FlagHelper.GetFlagBitmapSource(countryCode);
                FlagVisibility = FlagSource != null ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                FlagSource = null;
                FlagVisibility = Visibility.Collapsed;
            }
        }

        public override string ToString() => DisplayName;
    }
}
