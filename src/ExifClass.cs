/*
 * Reads location, capture time, camera settings and size metadata from a photo or video file into
 * public fields for display and map placement. The constructor picks the path: when
 * VideoFileHelper reports a video, ReadVideoMetadata reads MetadataExtractor's QuickTime
 * directories. If those hold no GPS string, it scans the file's boxes with
 * ScanIso6709FromContainer, ExtractXyzFromMoov and ReadFull, then parses the text with
 * TryParseIso6709. Any other file is opened with Magick.NET and read from its EXIF profile. Fields
 * keep their empty-string or default-date values unless a tag is present and parses, and errors go
 * to AppLogger.Trace. HasExif tells callers whether anything usable was found.
 */
using System;
using ImageMagick;
using MetadataExtractor;
using MetadataExtractor.Formats.QuickTime;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Rational = ImageMagick.Rational;

namespace MapPhotoExplorer
{
    public class ExifClass
    {
        // QuickTime metadata header tags
        private const int QtMetaTagTimeStamp = 7;
        /// <summary>
        /// Tag ids passed to GetString on the first QuickTimeMetadataHeaderDirectory in
        /// ReadVideoMetadata; a missing tag yields null, which the callers treat as absent.
        /// </summary>
        private const int QtMetaTagGpsCoordinates = 14;
        private const int QtMetaTagMake = 21;
        private const int QtMetaTagModel = 22;
        private const int QtMetaTagCameraDirection = 28;
        /// <summary>
        /// The ilst variants are read only when the matching keys-style tag above returns null.
        /// </summary>
        private const int QtMetaTagMakeIlst = 35;
        private const int QtMetaTagModelIlst = 36;

        // QuickTime track header tags
        private const int QtTrackTagWidth = 10;
        /// <summary>
        /// Width and height ids are read with TryGetInt32 from every QuickTimeTrackHeaderDirectory;
        /// a failed read counts as 0, which drops that track from the size choice.
        /// </summary>
        private const int QtTrackTagHeight = 11;

        // EXIF data properties
        public bool HasExif = false;
        /// <summary>
        /// Set only on the video path, before ReadVideoMetadata runs, so it stays true even when no
        /// metadata could be read.
        /// </summary>
        public bool IsVideo = false;
        /// <summary>
        /// DateTaken is the date shown to callers: for images the EXIF DateTime value, replaced by
        /// DateTimeOriginal when that one parses; for videos the QuickTime capture or creation
        /// time. It stays default(DateTime) when nothing parses.
        /// </summary>
        public DateTime DateTaken;
        public DateTime DateTimeOriginal;
        public DateTime DateTimeDigitized;
        public int Orientation = 0;
        public string Duration = ""; // Video duration (e.g. "1:23:45" or "45" seconds)
        public string LatitudeRef = "";
        public string LongitudeRef = "";
        /// <summary>
        /// Latitude and Longitude hold signed decimal degrees as invariant text with 12 decimals,
        /// negative for south or west, or "" when unknown.
        /// </summary>
        public string Latitude = "";
        public string Longitude = "";
        /// <summary>
        /// Altitude is also signed invariant text with 12 decimals, negative for below sea level on
        /// images.
        /// </summary>
        public string Altitude = "";
        public string MapDatum = "";
        public string DirectionRef = "";
        /// <summary>
        /// Compass heading as invariant text with 13 decimals; DirectionRef keeps the raw reference
        /// letter for images and is not set for videos.
        /// </summary>
        public string Direction = "";
        public string Title = "";

        // Additional EXIF properties for info bar
        public string Make = "";
        public string Model = "";
        public string LensMake = "";
        public string LensModel = "";
        public string Software = "";
        /// <summary>
        /// The camera-setting strings below are display-ready text that already carries its unit or
        /// prefix, for example "1/250秒", "F2.8", "ISO 200", "35.0mm", "+0.7EV".
        /// </summary>
        public string ShutterSpeed = "";
        public string Aperture = "";
        public string IsoSpeed = "";
        public string FocalLength = "";
        public string ExposureBias = "";
        /// <summary>
        /// MeteringMode, Flash and WhiteBalance keep the raw numeric EXIF codes as text, without
        /// mapping them to names.
        /// </summary>
        public string MeteringMode = "";
        public string Flash = "";
        public string WhiteBalance = "";
        /// <summary>
        /// Width and height carry a "px" suffix, for example "4032px"; resolutions carry "dpi".
        /// </summary>
        public string ImageWidth = "";
        public string ImageHeight = "";
        public string HorizontalResolution = "";
        public string VerticalResolution = "";
        public string ColorSpace = "";
        public string Copyright = "";
        public string Artist = "";
        /// <summary>
        /// GpsSpeed is a bare number with one decimal; its unit letter is kept separately in
        /// GpsSpeedRef, and GpsTrack likewise pairs with GpsTrackRef.
        /// </summary>
        public string GpsSpeed = "";
        public string GpsSpeedRef = "";
        public string GpsTrack = "";
        public string GpsTrackRef = "";

        /// <summary>
        /// Does all reading at construction time, so a new instance per file is needed; no
        /// exception escapes because both paths catch and log their errors.
        /// </summary>
        public ExifClass(string filePath)
        {
            // Starts from false so that only a successful read below can mark the object as
            // holding metadata.
            HasExif = false;

            // Check if it's a video file
            if (VideoFileHelper.IsVideoFile(filePath))
            {
                // Videos return right after ReadVideoMetadata, so none of the EXIF profile reads
                // below run for them.
                IsVideo = true;
                ReadVideoMetadata(filePath);
                return;
            }

            // Any exception from opening or decoding the image, or from a read below without its
            // own try, lands in the catch at the end and resets HasExif to false; fields filled
            // before the failure keep their values.
            try
            {
                // The image is disposed at the end of the try block; only the profile values
                // copied into fields outlive it.
                using var image = new MagickImage(filePath);
                IExifProfile exifProfile = image.GetExifProfile();

                // With no EXIF profile every field keeps its default and HasExif stays false.
                if (exifProfile != null)
                {
                    HasExif = true;

                    // Get GPS LatitudeRef
                    var latRefValue = exifProfile.GetValue<string>(ExifTag.GPSLatitudeRef);
                    // The reference letter must be read before the coordinate, because ApplyGpsRef
                    // uses LatitudeRef to choose the sign.
                    if (latRefValue != null)
                        LatitudeRef = latRefValue.Value?.ToString() ?? "";

                    // Get GPS Latitude
                    var latValue = exifProfile.GetValue<Rational[]>(ExifTag.GPSLatitude);
                    if (latValue != null)
                    {
                        var rationals = latValue.Value;
                        // Only a full degrees/minutes/seconds triple is accepted; any other length
                        // leaves Latitude empty.
                        if (rationals != null && rationals.Length == 3)
                        {
                            double degrees = rationals[0].ToDouble();
                            double minutes = rationals[1].ToDouble();
                            double seconds = rationals[2].ToDouble();
                            // Example: 35, 41 and 22.2 give 35 + 41/60 + 22.2/3600 = 35.6895
                            // degrees.
                            var latitude = degrees + (minutes / 60) + (seconds / 3600);

                            // The DMS values are magnitudes only, so an 'S' reference turns
                            // 35.6895 into -35.6895; invariant culture keeps a dot as the decimal
                            // separator whatever the system locale is.
                            Latitude = ApplyGpsRef(latitude, LatitudeRef, 'S')
                                .ToString("f12", CultureInfo.InvariantCulture);
                        }
                    }

                    // Get GPS LongitudeRef
                    var lonRefValue = exifProfile.GetValue<string>(ExifTag.GPSLongitudeRef);
                    // Read before the longitude for the same reason as the latitude reference:
                    // ApplyGpsRef needs it.
                    if (lonRefValue != null)
                        LongitudeRef = lonRefValue.Value?.ToString() ?? "";

                    // Get GPS Longitude
                    var lonValue = exifProfile.GetValue<Rational[]>(ExifTag.GPSLongitude);
                    if (lonValue != null)
                    {
                        var rationals = lonValue.Value;
                        // Same three-part rule as for latitude; a 'W' reference gives the negative
                        // value.
                        if (rationals != null && rationals.Length == 3)
                        {
                            double degrees = rationals[0].ToDouble();
                            double minutes = rationals[1].ToDouble();
                            double seconds = rationals[2].ToDouble();
                            var longitude = degrees + (minutes / 60) + (seconds / 3600);

                            Longitude = ApplyGpsRef(longitude, LongitudeRef, 'W')
                                .ToString("f12", CultureInfo.InvariantCulture);
                        }
                    }

                    // Get GPS Altitude
                    var altValue = exifProfile.GetValue<Rational>(ExifTag.GPSAltitude);
                    if (altValue != null)
                    {
                        var rational = altValue.Value;
                        var altDouble = rational.ToDouble();

                        // GPSAltitudeRef: 0 = above sea level, 1 = below sea level
                        var refValue = exifProfile.GetValue<byte>(ExifTag.GPSAltitudeRef);
                        // A missing GPSAltitudeRef leaves the altitude positive; only the value 1
                        // negates it, so 12.5 with ref 1 becomes -12.5.
                        if (refValue != null)
                        {
                            byte altRef = refValue.Value;
                            if (altRef == 1)
                                altDouble = -altDouble;
                        }

                        // Stored with 12 decimals even when the altitude is whole, for example
                        // "12.000000000000".
                        Altitude = altDouble.ToString("f12", CultureInfo.InvariantCulture);
                    }

                    // Get GPS MapDatum
                    var mapDatumValue = exifProfile.GetValue<string>(ExifTag.GPSMapDatum);
                    if (mapDatumValue != null)
                        MapDatum = mapDatumValue.Value?.ToString() ?? "";

                    // Get GPS ImgDirectionRef
                    var imgDirectionRefValue = exifProfile.GetValue<string>(ExifTag.GPSImgDirectionRef);
                    if (imgDirectionRefValue != null)
                        DirectionRef = imgDirectionRefValue.Value?.ToString() ?? "";

                    // Get GPS ImgDirection
                    var imgDirectionValue = exifProfile.GetValue<Rational>(ExifTag.GPSImgDirection);
                    if (imgDirectionValue != null)
                    {
                        var direction = imgDirectionValue.Value;
                        // Direction is formatted without reading DirectionRef, so the text does
                        // not say whether the heading is true or magnetic.
                        Direction = direction.ToDouble().ToString("f13", CultureInfo.InvariantCulture);
                    }

                    // Get ImageDescription (Title)
                    var titleValue = exifProfile.GetValue<string>(ExifTag.ImageDescription);
                    if (titleValue != null)
                        Title = titleValue.Value?.ToString() ?? "";

                    // Get Orientation
                    var orientationValue = exifProfile.GetValue<ushort>(ExifTag.Orientation);
                    if (orientationValue != null)
                    {
                        var orientation = orientationValue.Value;
                        // Kept as the raw EXIF orientation number; 0 means the tag was absent,
                        // since valid EXIF values start at 1.
                        Orientation = orientation;
                    }

                    // Get DateTime
                    var dateTimeValue = exifProfile.GetValue<string>(ExifTag.DateTime);
                    if (dateTimeValue != null)
                    {
                        string dateTimeString = dateTimeValue.Value?.ToString() ?? "";
                        if (!string.IsNullOrEmpty(dateTimeString))
                        {
                            try
                            {
                                // EXIF dates use colons in the date part, for example "2023:07:14
                                // 09:30:05"; a string in another layout throws, is logged, and
                                // leaves DateTaken unchanged.
                                DateTaken = DateTime.ParseExact(dateTimeString, "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture);
                            }
                            catch (Exception ex)
                            {
                                AppLogger.Trace("EXIF date parse error: " + ex.Message, ex);
                            }
                        }
                    }

                    // Get DateTimeOriginal
                    var dateTimeOriginalValue = exifProfile.GetValue<string>(ExifTag.DateTimeOriginal);
                    if (dateTimeOriginalValue != null)
                    {
                        string dateTimeOriginalString = dateTimeOriginalValue.Value?.ToString() ?? "";
                        if (!string.IsNullOrEmpty(dateTimeOriginalString))
                        {
                            try
                            {
                                // Read after DateTime, so a parsable DateTimeOriginal overrides
                                // DateTaken; if it fails, the exception is thrown by the first
                                // ParseExact, DateTaken keeps the DateTime value and
                                // DateTimeOriginal stays default.
                                DateTaken = DateTime.ParseExact(dateTimeOriginalString, "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture);
                                DateTimeOriginal = DateTime.ParseExact(dateTimeOriginalString, "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture);
                            }
                            catch (Exception ex)
                            {
                                AppLogger.Trace("EXIF date parse error: " + ex.Message, ex);
                            }
                        }
                    }

                    // Get DateTimeDigitized
                    var dateTimeDigitizedValue = exifProfile.GetValue<string>(ExifTag.DateTimeDigitized);
                    if (dateTimeDigitizedValue != null)
                    {
                        string dateTimeDigitizedString = dateTimeDigitizedValue.Value?.ToString() ?? "";
                        if (!string.IsNullOrEmpty(dateTimeDigitizedString))
                        {
                            try
                            {
                                // DateTimeDigitized is stored on its own and never feeds
                                // DateTaken.
                                DateTimeDigitized = DateTime.ParseExact(dateTimeDigitizedString, "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture);
                            }
                            catch (Exception ex)
                            {
                                AppLogger.Trace("EXIF date parse error: " + ex.Message, ex);
                            }
                        }
                    }

                    // Get Make (Camera manufacturer)
                    var makeValue = exifProfile.GetValue<string>(ExifTag.Make);
                    if (makeValue != null)
                        Make = makeValue.Value?.ToString()?.Trim() ?? "";

                    // Get Model (Camera model)
                    var modelValue = exifProfile.GetValue<string>(ExifTag.Model);
                    if (modelValue != null)
                        Model = modelValue.Value?.ToString()?.Trim() ?? "";

                    // Get LensMake
                    var lensMakeValue = exifProfile.GetValue<string>(ExifTag.LensMake);
                    if (lensMakeValue != null)
                        LensMake = lensMakeValue.Value?.ToString()?.Trim() ?? "";

                    // Get LensModel
                    var lensModelValue = exifProfile.GetValue<string>(ExifTag.LensModel);
                    if (lensModelValue != null)
                        LensModel = lensModelValue.Value?.ToString()?.Trim() ?? "";

                    // Get Software
                    var softwareValue = exifProfile.GetValue<string>(ExifTag.Software);
                    if (softwareValue != null)
                        Software = softwareValue.Value?.ToString()?.Trim() ?? "";

                    // Get ExposureTime (Shutter Speed)
                    var exposureTimeValue = exifProfile.GetValue<Rational>(ExifTag.ExposureTime);
                    if (exposureTimeValue != null)
                    {
                        try
                        {
                            var exposure = exposureTimeValue.Value;
                            // The zero-denominator check keeps the division from producing
                            // infinity or NaN, and the tag is then left empty.
                            if (exposure.Denominator != 0)
                            {
                                var exposureValue = (double)exposure.Numerator / exposure.Denominator;
                                // Exposures of one second or more print as seconds with one
                                // decimal (2.5 gives "2.5秒"); shorter ones print as a reciprocal,
                                // so 1/250 = 0.004 gives "1/250秒".
                                if (exposureValue >= 1)
                                    ShutterSpeed = $"{exposureValue:F1}秒";
                                else
                                    ShutterSpeed = $"1/{Math.Round(1 / exposureValue)}秒";
                            }
                        }
                        catch (Exception ex) { AppLogger.Trace("EXIF parse error: " + ex.Message, ex); }
                    }

                    // Get FNumber (Aperture)
                    var fNumberValue = exifProfile.GetValue<Rational>(ExifTag.FNumber);
                    if (fNumberValue != null)
                    {
                        try
                        {
                            var fNumber = fNumberValue.Value;
                            if (fNumber.Denominator != 0)
                            {
                                var fNumberDouble = (double)fNumber.Numerator / fNumber.Denominator;
                                // Example: 28/10 gives 2.8, shown as "F2.8".
                                Aperture = $"F{fNumberDouble:F1}";
                            }
                        }
                        catch (Exception ex) { AppLogger.Trace("EXIF parse error: " + ex.Message, ex); }
                    }

                    // Get ISO Speed
                    var isoValue = exifProfile.GetValue<uint>(ExifTag.ISOSpeed);
                    // ISOSpeed is preferred; ISOSpeedRatings is consulted only when ISOSpeed is
                    // absent, and then its first entry is used.
                    if (isoValue != null)
                    {
                        try
                        {
                            var isoSpeed = isoValue.Value; // ISOSpeed is a single uint value
                            IsoSpeed = $"ISO {isoSpeed}";
                        }
                        catch (Exception ex) { AppLogger.Trace("EXIF parse error: " + ex.Message, ex); }
                    }
                    else
                    {
                        // Fallback to ISOSpeedRatings (which is an array)
                        var isoRatingsValue = exifProfile.GetValue<ushort[]>(ExifTag.ISOSpeedRatings);
                        if (isoRatingsValue != null && isoRatingsValue.Value != null)
                        {
                            try
                            {
                                var isoArray = isoRatingsValue.Value;
                                if (isoArray != null && isoArray.Length > 0)
                                    IsoSpeed = $"ISO {isoArray[0]}";
                                else
                                    IsoSpeed = $"ISO {isoRatingsValue.Value}";
                            }
                            catch (Exception ex) { AppLogger.Trace("EXIF parse error: " + ex.Message, ex); }
                        }
                    }

                    // Get FocalLength
                    var focalLengthValue = exifProfile.GetValue<Rational>(ExifTag.FocalLength);
                    if (focalLengthValue != null)
                    {
                        try
                        {
                            var focalLength = focalLengthValue.Value;
                            if (focalLength.Denominator != 0)
                            {
                                var focalLengthDouble = (double)focalLength.Numerator / focalLength.Denominator;
                                // Example: 350/10 gives 35.0, shown as "35.0mm".
                                FocalLength = $"{focalLengthDouble:F1}mm";
                            }
                        }
                        catch (Exception ex) { AppLogger.Trace("EXIF parse error: " + ex.Message, ex); }
                    }

                    // Get ExposureBiasValue
                    var exposureBiasValue = exifProfile.GetValue<SignedRational>(ExifTag.ExposureBiasValue);
                    if (exposureBiasValue != null)
                    {
                        try
                        {
                            var exposureBias = exposureBiasValue.Value;
                            if (exposureBias.Denominator != 0)
                            {
                                var exposureBiasDouble = (double)exposureBias.Numerator / exposureBias.Denominator;
                                // Zero and positive values get an explicit plus sign, so -2/3
                                // gives "-0.7EV" and 0/1 gives "+0.0EV".
                                ExposureBias = $"{(exposureBiasDouble >= 0 ? "+" : "")}{exposureBiasDouble:F1}EV";
                            }
                        }
                        catch (Exception ex) { AppLogger.Trace("EXIF parse error: " + ex.Message, ex); }
                    }

                    // Get MeteringMode
                    var meteringModeValue = exifProfile.GetValue<ushort>(ExifTag.MeteringMode);
                    if (meteringModeValue != null)
                        MeteringMode = meteringModeValue.Value.ToString() ?? "";

                    // Get Flash
                    var flashValue = exifProfile.GetValue<ushort>(ExifTag.Flash);
                    if (flashValue != null)
                        Flash = flashValue.Value.ToString() ?? "";

                    // Get WhiteBalance
                    var whiteBalanceValue = exifProfile.GetValue<ushort>(ExifTag.WhiteBalance);
                    if (whiteBalanceValue != null)
                        WhiteBalance = whiteBalanceValue.Value.ToString() ?? "";

                    // Get ImageWidth (PixelXDimension)
                    var imageWidthValue = exifProfile.GetValue<ImageMagick.Number>(ExifTag.PixelXDimension);
                    // PixelXDimension may be stored as a short or a long, and Magick.NET exposes
                    // it as Number; the cast to uint yields the pixel count, for example 4032
                    // becomes "4032px".
                    if (imageWidthValue != null)
                    {
                        try
                        {
                            // ImageMagick.Number is a struct, not a class that can be null
                            // Handle different numeric types it might contain
                            var numberValue = imageWidthValue.Value;
                            var valueType = numberValue.GetType();

                            // Convert to string first, then handle the conversion
                            string valueStr = numberValue.ToString() ?? "0";

                            // Check if it's a numeric type we can handle
                            if (valueType.Name == "Number")
                            {
                                // It's a Number struct, get the value as uint
                                uint width = (uint)numberValue;
                                ImageWidth = width.ToString() + "px";
                            }
                            else
                            {
                                // Try to parse as uint if it's a string
                                if (uint.TryParse(valueStr, out uint width))
                                {
                                    ImageWidth = width.ToString() + "px";
                                }
                            }
                        }
                        catch (Exception ex) { AppLogger.Trace("EXIF parse error: " + ex.Message, ex); }
                    }

                    // Get ImageHeight (PixelYDimension)
                    var imageHeightValue = exifProfile.GetValue<ImageMagick.Number>(ExifTag.PixelYDimension);
                    // Same handling as the width, for PixelYDimension.
                    if (imageHeightValue != null)
                    {
                        try
                        {
                            // ImageMagick.Number is a struct, not a class that can be null
                            // Handle different numeric types it might contain
                            var numberValue = imageHeightValue.Value;
                            var valueType = numberValue.GetType();

                            // Convert to string first, then handle the conversion
                            string valueStr = numberValue.ToString() ?? "0";

                            // Check if it's a numeric type we can handle
                            if (valueType.Name == "Number")
                            {
                                // It's a Number struct, get the value as uint
                                uint height = (uint)numberValue;
                                ImageHeight = height.ToString() + "px";
                            }
                            else
                            {
                                // Try to parse as uint if it's a string
                                if (uint.TryParse(valueStr, out uint height))
                                {
                                    ImageHeight = height.ToString() + "px";
                                }
                            }
                        }
                        catch (Exception ex) { AppLogger.Trace("EXIF parse error: " + ex.Message, ex); }
                    }

                    // Get XResolution
                    var xResolutionValue = exifProfile.GetValue<Rational>(ExifTag.XResolution);
                    if (xResolutionValue != null)
                    {
                        try
                        {
                            var resolution = xResolutionValue.Value;
                            if (resolution.Denominator != 0)
                            {
                                var resolutionValue = (double)resolution.Numerator / resolution.Denominator;
                                // F0 rounds to a whole number, so 72/1 gives "72dpi" and 300/1
                                // gives "300dpi".
                                HorizontalResolution = $"{resolutionValue:F0}dpi";
                            }
                        }
                        catch (Exception ex) { AppLogger.Trace("EXIF parse error: " + ex.Message, ex); }
                    }

                    // Get YResolution
                    var yResolutionValue = exifProfile.GetValue<Rational>(ExifTag.YResolution);
                    if (yResolutionValue != null)
                    {
                        try
                        {
                            var resolution = yResolutionValue.Value;
                            if (resolution.Denominator != 0)
                            {
                                var resolutionValue = (double)resolution.Numerator / resolution.Denominator;
                                VerticalResolution = $"{resolutionValue:F0}dpi";
                            }
                        }
                        catch (Exception ex) { AppLogger.Trace("EXIF parse error: " + ex.Message, ex); }
                    }

                    // Get ColorSpace
                    var colorSpaceValue = exifProfile.GetValue<ushort>(ExifTag.ColorSpace);
                    if (colorSpaceValue != null)
                    {
                        var colorSpace = colorSpaceValue.Value;
                        // Code 1 becomes "sRGB" and 65535 becomes "Uncalibrated"; any other code
                        // is kept as its number.
                        ColorSpace = colorSpace.ToString() switch
                        {
                            "1" => "sRGB",
                            "65535" => "Uncalibrated",
                            _ => colorSpace.ToString() ?? ""
                        };
                    }

                    // Get Copyright
                    var copyrightValue = exifProfile.GetValue<string>(ExifTag.Copyright);
                    if (copyrightValue != null)
                        Copyright = copyrightValue.Value?.ToString()?.Trim() ?? "";

                    // Get Artist
                    var artistValue = exifProfile.GetValue<string>(ExifTag.Artist);
                    if (artistValue != null)
                        Artist = artistValue.Value?.ToString()?.Trim() ?? "";

                    // Get GPSSpeed
                    var gpsSpeedValue = exifProfile.GetValue<Rational>(ExifTag.GPSSpeed);
                    if (gpsSpeedValue != null)
                    {
                        try
                        {
                            var speed = gpsSpeedValue.Value;
                            if (speed.Denominator != 0)
                            {
                                var speedValue = (double)speed.Numerator / speed.Denominator;
                                // One decimal and no unit; GpsSpeedRef holds the unit letter.
                                GpsSpeed = $"{speedValue:F1}";
                            }
                        }
                        catch (Exception ex) { AppLogger.Trace("EXIF parse error: " + ex.Message, ex); }
                    }

                    // Get GPSSpeedRef
                    var gpsSpeedRefValue = exifProfile.GetValue<string>(ExifTag.GPSSpeedRef);
                    if (gpsSpeedRefValue != null)
                        GpsSpeedRef = gpsSpeedRefValue.Value?.ToString() ?? "";

                    // Get GPSTrack
                    var gpsTrackValue = exifProfile.GetValue<Rational>(ExifTag.GPSTrack);
                    if (gpsTrackValue != null)
                    {
                        try
                        {
                            var track = gpsTrackValue.Value;
                            if (track.Denominator != 0)
                            {
                                var trackValue = (double)track.Numerator / track.Denominator;
                                // Two decimals plus a degree sign, for example 123.456 gives
                                // "123.46°".
                                GpsTrack = $"{trackValue:F2}°";
                            }
                        }
                        catch (Exception ex) { AppLogger.Trace("EXIF parse error: " + ex.Message, ex); }
                    }

                    // Get GPSTrackRef
                    var gpsTrackRefValue = exifProfile.GetValue<string>(ExifTag.GPSTrackRef);
                    if (gpsTrackRefValue != null)
                        GpsTrackRef = gpsTrackRefValue.Value?.ToString() ?? "";
                }
            }
            catch (Exception ex)
            {
                // Only errors from the outer steps arrive here; per-tag parse errors are caught
                // inside their own blocks and do not clear HasExif.
                AppLogger.Trace("EXIF read error for file: " + ex.Message, ex);
                HasExif = false;
            }
        }

        /// <summary>
        /// Applies the EXIF GPS reference direction (e.g. "S" or "W") to a coordinate
        /// that was computed from magnitude-only DMS values, restoring its true sign.
        /// </summary>
        private static double ApplyGpsRef(double value, string reference, char negativeSign)
        {
            // Strips spaces and NUL padding and uppercases, so a stored "s\0" compares as "S".
            string normalized = reference.Trim().Trim('\0').ToUpperInvariant();
            // With no reference the magnitude is returned unchanged, so a missing ref letter means
            // north or east.
            if (normalized.Length == 0) return value;

            // Magnitude is 0 (e.g. both numerator and denominator are 0); keep as +0.
            if (value == 0) return 0;

            // Only the first character is compared with the negative letter; any other letter,
            // including N or E, leaves the value positive.
            bool isNegative = normalized[0] == negativeSign;
            return isNegative ? -value : value;
        }

        /// <summary>
        /// Reads metadata from a video file (MP4, MOV, etc.)
        /// </summary>
        private void ReadVideoMetadata(string filePath)
        {
            try
            {
                // Reads every directory MetadataExtractor recognises in the file; the QuickTime
                // ones are filtered out of this list below.
                var metadata = ImageMetadataReader.ReadMetadata(filePath);

                // Get QuickTime header directory which contains creation date
                var qtTrackHeaders = metadata.OfType<QuickTimeMetadataHeaderDirectory>();
                var qtMovieHeaders = metadata.OfType<QuickTimeMovieHeaderDirectory>();

                // Only the first directory of each kind is used; if one is missing, the
                // null-conditional reads below return null and their steps are skipped.
                var qtTrackHeader = qtTrackHeaders.FirstOrDefault();
                var qtMovieHeader = qtMovieHeaders.FirstOrDefault();

                // GPS location (Apple QuickTime); if missing, look for the
                // ISO 6709 string in the 'xyz ' atom inside moov.
                string? gpsString = qtTrackHeader?.GetString(QtMetaTagGpsCoordinates);
                // A blank or missing QuickTime GPS string triggers the raw scan of the file's moov
                // box; that scan returns null when it finds nothing.
                if (string.IsNullOrWhiteSpace(gpsString))
                {
                    gpsString = ScanIso6709FromContainer(filePath);
                }

                // TryParseIso6709 already returns signed degrees, so the reference letters come
                // from the sign: a latitude of 0 or more gives "N", a negative one gives "S".
                if (TryParseIso6709(gpsString, out double lat, out double lon, out double? alt))
                {
                    Latitude = lat.ToString("f12", CultureInfo.InvariantCulture);
                    Longitude = lon.ToString("f12", CultureInfo.InvariantCulture);
                    LatitudeRef = lat >= 0 ? "N" : "S";
                    LongitudeRef = lon >= 0 ? "E" : "W";
                    if (alt.HasValue)
                        Altitude = alt.Value.ToString("f12", CultureInfo.InvariantCulture);
                    // A parsed location alone marks the file as having metadata, even if nothing
                    // else below is found.
                    HasExif = true;
                }

                // Compass direction (Apple QuickTime: compass heading in degrees)
                string? camDir = qtTrackHeader?.GetString(QtMetaTagCameraDirection);
                // Parsed with invariant culture so "123.4" is read with a dot as the decimal
                // separator on every locale.
                if (!string.IsNullOrWhiteSpace(camDir) && double.TryParse(camDir, NumberStyles.Float, CultureInfo.InvariantCulture, out double dirVal))
                {
                    Direction = dirVal.ToString("f13", CultureInfo.InvariantCulture);
                }

                // Video capture date
                DateTime videoDate = default;
                // The timestamp is parsed with AssumeUniversal, so a string without an offset
                // counts as UTC and is then shown in local time.
                string? timeStampString = qtTrackHeader?.GetString(QtMetaTagTimeStamp);
                if (!string.IsNullOrWhiteSpace(timeStampString) && DateTimeOffset.TryParse(timeStampString, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset videoDateOffset))
                {
                    videoDate = videoDateOffset.LocalDateTime;
                }
                // The movie header creation date is used only when the metadata timestamp gave
                // nothing; a UTC value is converted to local time.
                if (videoDate == default && qtMovieHeader != null && qtMovieHeader.TryGetDateTime(QuickTimeMovieHeaderDirectory.TagCreated, out DateTime dt))
                {
                    videoDate = dt.Kind == DateTimeKind.Utc ? dt.ToLocalTime() : dt;
                }
                // DateTaken and DateTimeOriginal are both set to the video date; DateTimeDigitized
                // is never set for videos.
                if (videoDate != default)
                {
                    DateTaken = videoDate;
                    DateTimeOriginal = videoDate;
                }

                // Image dimensions from the primary video track (ignore audio-only tracks)
                var trackDims = metadata.OfType<QuickTimeTrackHeaderDirectory>()
                    .Select(t =>
                    {
                        // Each track header becomes a width/height pair; tracks with a zero side,
                        // such as audio tracks, are dropped and the widest remaining track is
                        // used, so tracks of 1920x1080 and 0x0 give 1920x1080.
                        int w = t.TryGetInt32(QtTrackTagWidth, out var tw) ? tw : 0;
                        int h = t.TryGetInt32(QtTrackTagHeight, out var th) ? th : 0;
                        return new { W = w, H = h };
                    })
                    .Where(t => t.W > 0 && t.H > 0)
                    .OrderByDescending(t => t.W)
                    .FirstOrDefault();
                // With no track that has both sides, ImageWidth and ImageHeight stay "".
                if (trackDims != null)
                {
                    ImageWidth = trackDims.W + "px";
                    ImageHeight = trackDims.H + "px";
                }

                // Video duration from movie header (timescale = units per second)
                if (qtMovieHeader != null
                    && qtMovieHeader.TryGetInt64(QuickTimeMovieHeaderDirectory.TagDuration, out long dur)
                    && qtMovieHeader.TryGetInt32(QuickTimeMovieHeaderDirectory.TagTimeScale, out int ts)
                    && ts > 0 && dur > 0)
                {
                    // Duration divided by the timescale gives seconds: 5400 units at 600 per
                    // second is 9 seconds, shown as "0:09", and 270000 at 60 per second is 4500
                    // seconds, shown as "1:15:00".
                    TimeSpan ts2 = TimeSpan.FromSeconds(dur / (double)ts);
                    // Hours are printed only when present; TotalHours is used for the hour field
                    // so that the value is not cut to the 0-23 range of Hours.
                    if (ts2.Hours > 0)
                        Duration = $"{(int)ts2.TotalHours}:{ts2.Minutes:D2}:{ts2.Seconds:D2}";
                    else
                        Duration = $"{ts2.Minutes}:{ts2.Seconds:D2}";
                }

                // Camera make/model (Apple QuickTime format, both keys/ilst variants)
                if (qtTrackHeader != null)
                {
                    // The keys-style tag is tried first and the ilst one second; when both are
                    // null the field becomes "", replacing any earlier value.
                    Make = (qtTrackHeader.GetString(QtMetaTagMake)
                            ?? qtTrackHeader.GetString(QtMetaTagMakeIlst)
                            ?? "").Trim();
                    Model = (qtTrackHeader.GetString(QtMetaTagModel)
                            ?? qtTrackHeader.GetString(QtMetaTagModelIlst)
                            ?? "").Trim();
                }

                // If we found anything useful, mark as having EXIF
                if (!string.IsNullOrEmpty(Latitude) || DateTaken != default || !string.IsNullOrEmpty(ImageWidth))
                {
                    // HasExif also becomes true when only a date or a size was found, not just
                    // when a location was found.
                    HasExif = true;
                }
            }
            catch (Exception ex)
            {
                // A read failure resets HasExif, even if a location was stored before the
                // exception.
                AppLogger.Trace("Video metadata read error for file: " + ex.Message, ex);
                HasExif = false;
            }
        }

        /// <summary>
        /// Parses an ISO 6709 location string (e.g. "+35.6895+139.6917/" or
        /// "+35.6895+139.6917+0040/") into signed decimal latitude/longitude and an
        /// optional altitude. Apple QuickTime, HEVC, and many other containers store
        /// GPS this way.
        /// </summary>
        private static bool TryParseIso6709(string? s, out double lat, out double lon, out double? alt)
        {
            // The out values are set first so that every false return leaves lat and lon at 0 and
            // alt at null.
            lat = 0;
            lon = 0;
            alt = null;

            if (string.IsNullOrWhiteSpace(s))
                return false;

            // Grab up to three signed numeric tokens; the third (if present) is altitude.
            var matches = Regex.Matches(s, @"[+-]\d+(?:\.\d+)?");
            // Each token must start with a sign: "+35.6895+139.6917+0040/" yields +35.6895,
            // +139.6917 and +0040, so alt becomes 40; an unsigned number is not matched.
            if (matches.Count < 2)
                return false;

            if (!double.TryParse(matches[0].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out lat))
                return false;
            if (!double.TryParse(matches[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out lon))
                return false;

            // Altitude is optional; a missing or unparsable third token leaves alt null without
            // failing the whole parse.
            if (matches.Count >= 3 && double.TryParse(matches[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedAlt))
                alt = parsedAlt;

            // A position of exactly 0,0 is treated as no fix and rejected.
            if (lat == 0 && lon == 0)
                return false;

            // Out-of-range values are rejected; latitude must be within -90 to 90 and longitude
            // within -180 to 180 degrees.
            if (lat < -90 || lat > 90)
                return false;
            if (lon < -180 || lon > 180)
                return false;

            return true;
        }

        /// <summary>
        /// Scans the top-level ISO-BMFF boxes of a video file for a moov/udta/xyz atom
        /// and returns the ISO 6709 location string it contains. Returns null if none found.
        /// </summary>
        private static string? ScanIso6709FromContainer(string filePath)
        {
            try
            {
                // Opened with FileShare.ReadWrite so the scan can proceed while another process
                // holds the file open for writing.
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                long fileLen = fs.Length;
                // 16 bytes cover the longest box header: 4 size bytes, 4 type bytes and an 8-byte
                // extended size, read into the buffer's first 8 bytes in two steps.
                var header = new byte[16];
                long pos = 0;

                // Walks only the top-level boxes, jumping from header to header; 8 bytes are
                // needed for the smallest header.
                while (pos + 8 <= fileLen)
                {
                    fs.Position = pos;
                    if (ReadFull(fs, header, 8) != 8) break;

                    // ISO-BMFF sizes are big-endian and include the header: bytes 00 00 00 20
                    // followed by "ftyp" give a 32-byte box, so the next box starts 32 bytes
                    // later.
                    long size = ((long)header[0] << 24) | ((long)header[1] << 16) | ((long)header[2] << 8) | header[3];
                    string type = System.Text.Encoding.ASCII.GetString(header, 4, 4);
                    long headerSize = 8;

                    // A size of 1 means the real size follows as a 64-bit big-endian value, making
                    // the header 16 bytes long.
                    if (size == 1)
                    {
                        if (ReadFull(fs, header, 8) != 8) break;
                        size = ((long)header[0] << 56) | ((long)header[1] << 48) | ((long)header[2] << 40)
                             | ((long)header[3] << 32) | ((long)header[4] << 24) | ((long)header[5] << 16)
                             | ((long)header[6] << 8) | header[7];
                        headerSize = 16;
                    }
                    else if (size == 0)
                    {
                        // A size of 0 means the box runs to the end of the file.
                        size = fileLen - pos;
                    }

                    // Stops the walk on a size smaller than its own header; without this check pos
                    // would not advance and the loop would never end.
                    if (size < headerSize) break;

                    // Only the first moov box is examined; its result is returned even when it is
                    // null, and no later boxes are checked.
                    if (type == "moov")
                    {
                        // Read at most 16 MB of the moov payload.
                        int readLen = (int)Math.Min(size - headerSize, 16 * 1024 * 1024);
                        // The payload is capped at 16 MB, so a longer moov box is cut off and an
                        // xyz atom beyond the cap is not found.
                        var moov = new byte[readLen];
                        fs.Position = pos + headerSize;
                        // ReadFull may return less than readLen near the end of the file, so only
                        // the bytes actually read are searched.
                        int actual = ReadFull(fs, moov, readLen);
                        return ExtractXyzFromMoov(moov, actual);
                    }

                    // Skips the whole box, header included, to reach the next top-level box.
                    pos += size;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Trace("ISO6709 container scan failed: " + ex.Message, ex);
            }

            // Reached when no moov box exists, when the header walk stops early, or after a logged
            // I/O error.
            return null;
        }

        /// <summary>
        /// Finds the body of the first 'xyz ' atom (0xA9 'x','y','z', 0x20) in the
        /// given moov payload and returns its text.
        /// </summary>
        private static string? ExtractXyzFromMoov(byte[] buf, int length)
        {
            // Searches byte by byte rather than walking the box tree, so the first 0xA9 "xyz"
            // sequence anywhere in the payload is taken; the loop bound keeps buf[i + 3] inside
            // the read data.
            for (int i = 0; i + 4 <= length; i++)
            {
                if (buf[i] == 0xA9 && buf[i + 1] == 'x' && buf[i + 2] == 'y' && buf[i + 3] == 'z')
                {
                    int dataStart = i + 4;
                    // Four bytes of length and language must follow the marker, or there is
                    // nothing to read.
                    if (dataStart + 4 > length) return null;
                    // [2 bytes value-length][2 bytes language][value]
                    int valueLen = (buf[dataStart] << 8) | buf[dataStart + 1];
                    dataStart += 4;
                    // A zero length, or a length that runs past the read data, gives null instead
                    // of a partial string.
                    if (valueLen <= 0 || dataStart + valueLen > length) return null;
                    // The value is decoded as UTF-8, which covers the ASCII signs and digits of an
                    // ISO 6709 string.
                    return System.Text.Encoding.UTF8.GetString(buf, dataStart, valueLen);
                }
            }
            return null;
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked for, so this loops until count bytes have
        /// been read or the stream ends, and returns the number actually read.
        /// </summary>
        private static int ReadFull(Stream s, byte[] buffer, int count)
        {
            int total = 0;
            while (total < count)
            {
                int n = s.Read(buffer, total, count - total);
                // A return of 0 means end of stream, so the loop stops and the short total tells
                // the caller the read was incomplete.
                if (n <= 0) break;
                total += n;
            }
            return total;
        }
    }
}
