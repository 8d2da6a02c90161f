using System.Globalization;
using System.Text.RegularExpressions;

namespace MapPhotoExplorer.Helpers
{
    /// <summary>
    /// 座標文字列の変換
    /// </summary>
    public static class CoordinateConverter
    {
        private static readonly Regex NumberPattern = new(@"[+-]?\d+(?:\.\d+)?", RegexOptions.Compiled);

        /// <summary>
        /// Turns an ExifTool latitude or longitude value into signed decimal degrees. Both the
        /// numeric form ("-22.9519") and the printed form ("22 deg 57' 6.84\" S") are read: up to
        /// three numbers are degrees, minutes and seconds, and a trailing S or W makes the value
        /// negative. Text with no number, or with minutes or seconds of 60 or more, gives false.
        /// </summary>
        public static bool TryParseCoordinateValue(string? value, out double coordinate)
        {
            coordinate = 0;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string text = value.Trim();
            MatchCollection numbers = NumberPattern.Matches(text);
            if (numbers.Count == 0 || numbers.Count > 3)
            {
                return false;
            }

            double[] parts = new double[numbers.Count];
            for (int i = 0; i < numbers.Count; i++)
            {
                if (!double.TryParse(numbers[i].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out parts[i]))
                {
                    return false;
                }
            }

            double minutes = parts.Length > 1 ? parts[1] : 0;
            double seconds = parts.Length > 2 ? parts[2] : 0;
            if (minutes < 0 || minutes >= 60 || seconds < 0 || seconds >= 60)
            {
                return false;
            }

            double magnitude = Math.Abs(parts[0]) + minutes / 60 + seconds / 3600;
            char hemisphere = char.ToUpperInvariant(text[^1]);
            bool negative = numbers[0].Value.StartsWith('-') || hemisphere == 'S' || hemisphere == 'W';
            coordinate = negative ? -magnitude : magnitude;
            return true;
        }
    }
}
