/*
 * Tests ExifClass on a generated JPEG carrying a south-west position, a below-sea-level altitude
 * and two dates, on a PNG without Exif, and on a sample MP4 from the TestData folder. WriteJpeg
 * and SetPosition build the Exif files in the temp folder, and every generated file is deleted in
 * a finally block.
 */
using System.Globalization;
using ImageMagick;

namespace MapPhotoExplorer.Tests;

public class ExifClassTests
{
    internal static string TestDataPath(string name) => Path.Combine(AppContext.BaseDirectory, "TestData", name);

    /// <summary>Writes a small JPEG whose Exif profile carries the given GPS and date tags.</summary>
    internal static string WriteJpeg(Action<ExifProfile> fill)
    {
        string path = Path.Combine(Path.GetTempPath(), $"mpe_{Guid.NewGuid():N}.jpg");
        using var image = new MagickImage(MagickColors.SkyBlue, 16, 16);
        var profile = new ExifProfile();
        fill(profile);
        image.SetProfile(profile);
        image.Write(path, MagickFormat.Jpeg);
        return path;
    }

    internal static void SetPosition(ExifProfile profile, double latitude, double longitude)
    {
        // The sign goes into the reference letter and only the magnitude into the unsigned
        // rationals.
        profile.SetValue(ExifTag.GPSLatitudeRef, latitude < 0 ? "S" : "N");
        profile.SetValue(ExifTag.GPSLatitude, ToDms(Math.Abs(latitude)));
        profile.SetValue(ExifTag.GPSLongitudeRef, longitude < 0 ? "W" : "E");
        profile.SetValue(ExifTag.GPSLongitude, ToDms(Math.Abs(longitude)));
    }

    /// <summary>
    /// Splits decimal degrees into whole degrees, whole minutes and seconds in thousandths: 33.8568
    /// gives 33, then 0.8568 × 60 = 51.408 so 51 minutes, then (0.8568 − 0.85) × 3600 = 24.48
    /// seconds, stored as 24480/1000.
    /// </summary>
    private static Rational[] ToDms(double value)
    {
        int degrees = (int)value;
        int minutes = (int)((value - degrees) * 60);
        double seconds = (value - degrees - minutes / 60.0) * 3600;
        return new[] { new Rational((uint)degrees, 1), new Rational((uint)minutes, 1), new Rational((uint)Math.Round(seconds * 1000), 1000) };
    }

    [Fact]
    public void Photo_SouthWestPositionBelowSeaLevel_ComesOutNegative_AndOriginalDateWins()
    {
        string path = WriteJpeg(p =>
        {
            SetPosition(p, -33.8568, -70.6483);
            p.SetValue(ExifTag.GPSAltitude, new Rational(125, 10));
            // An altitude reference of 1 marks below sea level, so 12.5 m is expected back as
            // -12.5.
            p.SetValue(ExifTag.GPSAltitudeRef, (byte)1);
            p.SetValue(ExifTag.DateTime, "2020:01:02 03:04:05");
            // DateTime and DateTimeOriginal differ, so the DateTaken assertion shows which tag is
            // used.
            p.SetValue(ExifTag.DateTimeOriginal, "2019:12:31 23:59:58");
        });
        try
        {
            var exif = new ExifClass(path);

            Assert.True(exif.HasExif);
            // Precision 4 allows for the seconds being rounded to thousandths in ToDms.
            Assert.Equal(-33.8568, double.Parse(exif.Latitude, CultureInfo.InvariantCulture), 4);
            Assert.Equal(-70.6483, double.Parse(exif.Longitude, CultureInfo.InvariantCulture), 4);
            Assert.Equal(-12.5, double.Parse(exif.Altitude, CultureInfo.InvariantCulture), 6);
            Assert.Equal(new DateTime(2019, 12, 31, 23, 59, 58), exif.DateTaken);

            // The date reads the same under a regional format with another calendar (Thai: Buddhist era).
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            try
            {
                Assert.Equal(new DateTime(2019, 12, 31, 23, 59, 58), new ExifClass(path).DateTaken);
            }
            finally
            {
                // The culture is restored in finally so later tests do not run under the Thai
                // format.
                CultureInfo.CurrentCulture = culture;
            }
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void Photo_WithoutExif_LeavesFieldsEmpty()
    {
        // No profile is set on this image, so the PNG carries no Exif data.
        string path = Path.Combine(Path.GetTempPath(), $"mpe_{Guid.NewGuid():N}.png");
        using (var image = new MagickImage(MagickColors.Red, 8, 8))
        {
            image.Write(path, MagickFormat.Png);
        }
        try
        {
            var exif = new ExifClass(path);

            Assert.False(exif.HasExif);
            Assert.Equal("", exif.Latitude);
            Assert.Equal(default, exif.DateTaken);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void Video_ReadsIso6709PositionAndCreationDate()
    {
        var exif = new ExifClass(TestDataPath("gps_video.mp4"));

        Assert.True(exif.IsVideo);
        Assert.True(exif.HasExif);
        Assert.Equal(-22.9519, double.Parse(exif.Latitude, CultureInfo.InvariantCulture), 6);
        Assert.Equal(-43.2105, double.Parse(exif.Longitude, CultureInfo.InvariantCulture), 6);
        Assert.Equal(12.5, double.Parse(exif.Altitude, CultureInfo.InvariantCulture), 6);
        // The expected creation time is a UTC value converted to local time, so the assertion
        // holds in any time zone.
        Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc).ToLocalTime(), exif.DateTaken);
    }
}
