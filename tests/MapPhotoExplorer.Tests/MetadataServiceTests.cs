/*
 * Exercises the metadata layer: writing and removing GPS positions through exiftool, parsing
 * exiftool coordinate text, reading photo metadata through FFmpegMetadataService and ExifClass,
 * the computer-bound string encryption in ClassEncrypt, and the delayed saves of
 * SettingsSaveScheduler. Temporary JPEGs come from ExifClassTests.WriteJpeg and are deleted in
 * finally blocks. The shared sample video is copied before it is edited. Tests that need exiftool
 * throw when it cannot be created, so they fail on machines without it rather than being skipped.
 */
using System.Security.Cryptography;
using ImageMagick;

namespace MapPhotoExplorer.Tests;

public class MetadataServiceTests
{
    /// <summary>
    /// Turns a null from TryCreate into an exception, so a missing exiftool fails with a clear
    /// message instead of a null reference further on.
    /// </summary>
    private static ExifToolService ExifTool()
        => ExifToolService.TryCreate() ?? throw new InvalidOperationException("exiftool is not installed");

    /// <summary>
    /// Extracts one of the given tags from exiftool JSON and parses it, passing the raw value as
    /// the assertion message so that a failed parse shows the text received.
    /// </summary>
    private static double Coordinate(ExifToolService service, string json, string[] tags)
    {
        string? value = service.ExtractFieldFromJson(json, tags);
        Assert.True(CoordinateConverter.TryParseCoordinateValue(value, out double coordinate), value);
        return coordinate;
    }

    [Fact]
    public void ExifTool_WritesAPhotosAndAVideosPosition_ThenRemovesThem()
    {
        var service = ExifTool();
        // The photo gets a capture date so that, after RemoveGpsInfo, the test can show that
        // non-GPS EXIF fields survive.
        string path = ExifClassTests.WriteJpeg(p => p.SetValue(ExifTag.DateTimeOriginal, "2021:06:07 08:09:10"));
        string video = Path.Combine(Path.GetTempPath(), $"mpe_{Guid.NewGuid():N}.mp4");
        try
        {
            Assert.False(ExifGpsChecker.HasGpsInfo(path));

            // Southern and western values check that the sign survives being written and read
            // back.
            Assert.True(service.WriteGpsPosition(path, -41.2865, -174.7762));

            var exif = new ExifClass(path);
            Assert.True(ExifGpsChecker.HasGpsInfo(path));
            // ExifClass exposes coordinates as invariant-culture strings and is held to 4
            // decimals; the exiftool JSON reading below is only held to 3.
            Assert.Equal(-41.2865, double.Parse(exif.Latitude, System.Globalization.CultureInfo.InvariantCulture), 4);
            Assert.Equal(-174.7762, double.Parse(exif.Longitude, System.Globalization.CultureInfo.InvariantCulture), 4);
            string json = service.GetAllMetadataAsJson(path);
            Assert.Equal(-41.2865, Coordinate(service, json, MetadataConstants.ExifTagGroup.Latitude), 3);
            Assert.Equal(-174.7762, Coordinate(service, json, MetadataConstants.ExifTagGroup.Longitude), 3);

            Assert.True(service.RemoveGpsInfo(path));

            Assert.False(ExifGpsChecker.HasGpsInfo(path));
            // After removal the latitude tags are gone from the JSON altogether, so extraction
            // yields null rather than zero.
            Assert.Null(service.ExtractFieldFromJson(service.GetAllMetadataAsJson(path), MetadataConstants.ExifTagGroup.Latitude));
            Assert.Equal(new DateTime(2021, 6, 7, 8, 9, 10), new ExifClass(path).DateTaken);

            // A video keeps its position in the QuickTime GPS coordinates that ExifClass reads.
            File.Copy(ExifClassTests.TestDataPath("gps_video.mp4"), video);
            // The copy is the file that gets edited, so gps_video.mp4 keeps the -22.9519, -43.2105
            // position that the other tests expect.
            Assert.True(service.WriteGpsPosition(video, -33.8568, -151.2153));
            var clip = new ExifClass(video);
            Assert.Equal(-33.8568, double.Parse(clip.Latitude, System.Globalization.CultureInfo.InvariantCulture), 4);
            Assert.Equal(-151.2153, double.Parse(clip.Longitude, System.Globalization.CultureInfo.InvariantCulture), 4);

            Assert.True(service.RemoveGpsInfo(video));
            Assert.False(ExifGpsChecker.HasGpsInfo(video));
        }
        finally
        {
            File.Delete(path);
            File.Delete(video);
        }
    }

    [Fact]
    public void ExifTool_FailsOnAMissingFile()
    {
        var service = ExifTool();
        // A GUID-named temp path that was never created; both calls must report failure by
        // returning false.
        string missing = Path.Combine(Path.GetTempPath(), $"mpe_{Guid.NewGuid():N}.jpg");

        Assert.False(service.WriteGpsPosition(missing, 1, 2));
        Assert.False(service.RemoveGpsInfo(missing));
    }

    [Fact]
    public void ExifTool_ReadsAVideosPositionAndDateThroughTheTagGroups()
    {
        var service = ExifTool();
        string json = service.GetAllMetadataAsJson(ExifClassTests.TestDataPath("gps_video.mp4"));

        Assert.Equal(-22.9519, Coordinate(service, json, MetadataConstants.ExifTagGroup.Latitude), 3);
        Assert.Equal(-43.2105, Coordinate(service, json, MetadataConstants.ExifTagGroup.Longitude), 3);
        string? date = service.ExtractFieldFromJson(json, MetadataConstants.ExifTagGroup.PhotoTakenDate);
        // exiftool separates the date with colons, e.g. "2024:05:06 07:08:09". The regex rewrites
        // only the leading date to "2024/05/06" so that DateTimeOffset.TryParse accepts it.
        Assert.True(DateTimeOffset.TryParse(System.Text.RegularExpressions.Regex.Replace(date!, @"^(\d{4}):(\d{2}):(\d{2})", "$1/$2/$3"), out var taken), date);
        Assert.Equal(new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.Zero), taken);
        // The sample video carries no title, so the Title group must yield null.
        Assert.Null(service.ExtractFieldFromJson(json, MetadataConstants.ExifTagGroup.Title));
    }

    [Fact]
    public void CoordinateConverter_ReadsBothExifToolForms_AndRefusesOtherText()
    {
        // Degrees-minutes-seconds form: 35 + 30/60 + 36/3600 = 35.51. A W suffix negates the
        // result, so 0° 30' W gives -0.5.
        Assert.True(CoordinateConverter.TryParseCoordinateValue("35 deg 30' 36.00\" N", out double north));
        Assert.Equal(35.51, north, 6);
        Assert.True(CoordinateConverter.TryParseCoordinateValue("0 deg 30' 0.00\" W", out double west));
        Assert.Equal(-0.5, west, 6);
        Assert.True(CoordinateConverter.TryParseCoordinateValue("-0.25", out double negative));
        Assert.Equal(-0.25, negative, 6);

        Assert.False(CoordinateConverter.TryParseCoordinateValue("", out _));
        Assert.False(CoordinateConverter.TryParseCoordinateValue("north", out _));
        // 75 minutes is out of range, so the parse must fail rather than yield a coordinate.
        Assert.False(CoordinateConverter.TryParseCoordinateValue("35 deg 75' 0.00\" N", out _));
    }

    [Fact]
    public void PhotoMetadata_AgreesWithExifClass_WithAndWithoutPosition()
    {
        var service = new FFmpegMetadataService();
        // The three files cover a full fix, a fix at exactly (0, 0), and no GPS tags at all.
        string withGps = ExifClassTests.WriteJpeg(p =>
        {
            ExifClassTests.SetPosition(p, 48.8584, -2.2945);
            // The rational 905/10 must come back through Direction as the text "90.5".
            p.SetValue(ExifTag.GPSImgDirection, new Rational(905, 10));
            p.SetValue(ExifTag.ImageDescription, "Tower");
            p.SetValue(ExifTag.DateTimeOriginal, "2022:03:04 05:06:07");
        });
        string atZero = ExifClassTests.WriteJpeg(p => ExifClassTests.SetPosition(p, 0, 0));
        string withoutGps = ExifClassTests.WriteJpeg(p => p.SetValue(ExifTag.ImageDescription, "Nothing"));
        try
        {
            var metadata = service.GetMetadata(withGps);
            Assert.True(metadata.HasGpsInfo);
            Assert.True(ExifGpsChecker.HasGpsInfo(withGps));
            Assert.Equal(48.8584, metadata.Latitude, 4);
            Assert.Equal(-2.2945, metadata.Longitude, 4);
            Assert.Equal(new DateTime(2022, 3, 4, 5, 6, 7), metadata.RecordingDateTime);
            Assert.Equal("Tower", metadata.Title);
            Assert.Equal(90.5, double.Parse(metadata.Direction, System.Globalization.CultureInfo.InvariantCulture));

            // (0, 0) marks a missing fix, as on the map.
            Assert.False(service.GetMetadata(atZero).HasGpsInfo);
            Assert.False(ExifGpsChecker.HasGpsInfo(atZero));

            var none = service.GetMetadata(withoutGps);
            Assert.False(none.HasGpsInfo);
            // Without DateTimeOriginal, RecordingDateTime is null rather than a default date.
            Assert.Null(none.RecordingDateTime);
            Assert.False(ExifGpsChecker.HasGpsInfo(withoutGps));
        }
        finally
        {
            File.Delete(withGps);
            File.Delete(atZero);
            File.Delete(withoutGps);
        }
    }

    [Fact]
    public void GpsChecker_KnowsPhotosAndVideos()
    {
        // Upper-case .JPG with a full path passes, so the extension check ignores case and
        // directories.
        Assert.True(ExifGpsChecker.IsSupportedMediaExtension(@"C:\a\b.JPG"));
        Assert.True(ExifGpsChecker.IsSupportedMediaExtension("clip.mov"));
        Assert.False(ExifGpsChecker.IsSupportedMediaExtension("notes.txt"));
        Assert.True(ExifGpsChecker.HasGpsInfo(ExifClassTests.TestDataPath("gps_video.mp4")));
    }

    [Fact]
    public void ClassEncrypt_RoundTrips_AndRefusesTamperingOrAnotherComputer()
    {
        // The second argument binds the ciphertext to a computer identifier. Decrypting with
        // another identifier, or after flipping one bit of the last byte, must throw a
        // CryptographicException rather than return wrong text.
        string cipher = ClassEncrypt.EncryptString("AIza-secret-key", "PC-01");

        Assert.NotEqual("AIza-secret-key", cipher);
        Assert.Equal("AIza-secret-key", ClassEncrypt.DecryptString(cipher, "PC-01"));

        Assert.ThrowsAny<CryptographicException>(() => ClassEncrypt.DecryptString(cipher, "PC-02"));
        byte[] bytes = Convert.FromBase64String(cipher);
        bytes[^1] ^= 0x01;
        Assert.ThrowsAny<CryptographicException>(() => ClassEncrypt.DecryptString(Convert.ToBase64String(bytes), "PC-01"));
    }

    [Fact]
    public void SettingsSaveScheduler_ReplacesAPendingSave_AndFlushRunsItAtOnce()
    {
        var scheduler = new SettingsSaveScheduler();
        var saved = new System.Collections.Concurrent.ConcurrentQueue<string>();

        // Saves are keyed, so the second ViewMode action replaces the first, and only "second" and
        // "icon" remain pending.
        scheduler.Schedule("ViewMode", () => saved.Enqueue("first"));
        scheduler.Schedule("ViewMode", () => saved.Enqueue("second"));
        scheduler.Schedule("IconSize", () => saved.Enqueue("icon"));
        // Scheduling runs nothing at once; an action waits for its delay or for Flush.
        Assert.Empty(saved);

        scheduler.Flush();
        // The order of the flushed actions is not asserted, so the results are sorted before the
        // comparison.
        Assert.Equal(new[] { "second", "icon" }, saved.OrderByDescending(s => s).ToArray());

        scheduler.Schedule("ViewMode", () => saved.Enqueue("later"));
        // Without Flush, the save runs on its own once the delay passes; 1.5 seconds is taken to
        // exceed that delay. A count of 3 also shows that the flushed actions did not run a second
        // time.
        Thread.Sleep(1500);
        Assert.Equal(3, saved.Count);
        Assert.Contains("later", saved);
    }
}
