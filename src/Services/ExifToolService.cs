/*
 * Locates the ExifTool program once and runs it as a child process for each read or write of file
 * metadata. TryCreate searches for the executable and returns a service only when it finds one.
 * Every public operation builds an argument list and passes it to Run, which streams the arguments
 * to ExifTool, waits with a time limit and throws on a non-zero exit. Reads return ExifTool's JSON
 * text, and ExtractFieldFromJson picks values out of it. The write methods catch Run's exceptions,
 * log them and report false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace MapPhotoExplorer.Services
{
    /// <summary>
    /// ExifTool によるメタデータの読み書き。
    /// ExifTool is "exiftool" on PATH, or on Windows "exiftool.exe" beside the program or on
    /// PATH. Arguments go through an argument file on standard input in UTF-8, so file names in
    /// any language reach it unchanged.
    /// </summary>
    public class ExifToolService
    {
        /// <summary>
        /// Upper bound on one ExifTool run; when it is exceeded, Run kills the process and throws
        /// TimeoutException.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        private readonly string _exifToolPath;

        /// <summary>
        /// Private so instances come only from TryCreate, which passes a path where a file was
        /// found.
        /// </summary>
        private ExifToolService(string exifToolPath)
        {
            _exifToolPath = exifToolPath;
        }

        /// <summary>ExifTool が見つかればサービスを、見つからなければ null を返す</summary>
        public static ExifToolService? TryCreate()
        {
            string? path = FindExifTool();
            if (path == null)
            {
                AppLogger.Warn("ExifTool was not found beside the program or on PATH.", null);
                return null;
            }
            return new ExifToolService(path);
        }

        private static string? FindExifTool()
        {
            string fileName = OperatingSystem.IsWindows() ? "exiftool.exe" : "exiftool";
            // The program folder is searched first, then each PATH entry in order; the first
            // folder holding the file wins.
            var folders = new List<string> { AppContext.BaseDirectory };
            folders.AddRange((Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
            foreach (string folder in folders)
            {
                try
                {
                    // Quotes around a PATH entry are stripped before joining; an entry that makes
                    // the join throw ArgumentException is skipped.
                    string candidate = Path.Combine(folder.Trim('"'), fileName);
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
                catch (ArgumentException)
                {
                    // PATH の不正な要素は無視する
                }
            }
            return null;
        }

        /// <summary>
        /// All tags of the file in one ExifTool run, as ExifTool's JSON (an array holding one
        /// object). QuickTime dates are given in local time, as ExifClass gives them.
        /// </summary>
        public string GetAllMetadataAsJson(string filePath)
        {
            // QuickTimeUTC=1 makes ExifTool read QuickTime times as UTC and convert them to local
            // time.
            return Run("-json", "-api", "QuickTimeUTC=1", filePath);
        }

        /// <summary>
        /// The value of the first tag of <paramref name="tags"/> that the JSON holds with a
        /// non-empty value, as text; null when none has one.
        /// </summary>
        public string? ExtractFieldFromJson(string json, IEnumerable<string> tags)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                using JsonDocument doc = JsonDocument.Parse(json);
                JsonElement root = doc.RootElement;
                // An empty array leaves root as the array itself, which fails the object check
                // below and gives null.
                JsonElement file = root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 0 ? root[0] : root;
                if (file.ValueKind != JsonValueKind.Object)
                {
                    return null;
                }

                foreach (string tag in tags)
                {
                    if (!file.TryGetProperty(tag, out JsonElement value))
                    {
                        continue;
                    }
                    // Numbers and booleans come back as their raw JSON text, so 35.5 gives "35.5";
                    // a JSON null becomes empty, which lets the next tag be tried.
                    string text = value.ValueKind switch
                    {
                        JsonValueKind.String => value.GetString() ?? string.Empty,
                        JsonValueKind.Null => string.Empty,
                        _ => value.GetRawText()
                    };
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        return text.Trim();
                    }
                }
            }
            catch (JsonException ex)
            {
                AppLogger.Warn("ExifTool JSON could not be read: " + ex.Message, ex);
            }
            return null;
        }

        /// <summary>位置（符号付き 10 進の緯度経度）をファイルに書き込む。成功時 true</summary>
        public bool WriteGpsPosition(string filePath, double latitude, double longitude)
        {
            try
            {
                if (VideoFileHelper.IsVideoFile(filePath))
                {
                    // 動画は ExifClass が読む QuickTime の GPS 座標（符号付き "lat, lon"）に書く
                    string position = latitude.ToString("R", CultureInfo.InvariantCulture) + ", "
                        + longitude.ToString("R", CultureInfo.InvariantCulture);
                    // The "R" format keeps every digit and uses a dot under any culture, so
                    // latitude -33.8 and longitude 151.2 give "-33.8, 151.2", written to both the
                    // Keys and UserData tags.
                    Run("-overwrite_original", "-Keys:GPSCoordinates=" + position,
                        "-UserData:GPSCoordinates=" + position, filePath);
                    return true;
                }
                // Still images take unsigned values plus a hemisphere letter: latitude -33.8
                // becomes 33.8 with ref S, and 0 counts as N or E.
                Run("-overwrite_original",
                    "-GPSLatitude=" + Math.Abs(latitude).ToString("R", CultureInfo.InvariantCulture),
                    "-GPSLatitudeRef=" + (latitude < 0 ? "S" : "N"),
                    "-GPSLongitude=" + Math.Abs(longitude).ToString("R", CultureInfo.InvariantCulture),
                    "-GPSLongitudeRef=" + (longitude < 0 ? "W" : "E"),
                    filePath);
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Writing GPS position to {filePath} failed: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>ファイルの GPS タグをすべて削除する。成功時 true</summary>
        public bool RemoveGpsInfo(string filePath)
        {
            try
            {
                if (VideoFileHelper.IsVideoFile(filePath))
                {
                    // An empty value after = tells ExifTool to delete that tag; in the other
                    // branch, -gps:all= deletes every tag in the GPS group.
                    Run("-overwrite_original", "-Keys:GPSCoordinates=", "-UserData:GPSCoordinates=", filePath);
                }
                else
                {
                    Run("-overwrite_original", "-gps:all=", filePath);
                }
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Removing GPS info from {filePath} failed: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Runs ExifTool with the arguments and returns its output; throws when it fails, takes
        /// too long or exits with an error.
        /// </summary>
        private string Run(params string[] arguments)
        {
            var startInfo = new ProcessStartInfo(_exifToolPath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            // -@ - makes ExifTool read its arguments from standard input, one per line.
            startInfo.ArgumentList.Add("-@");
            startInfo.ArgumentList.Add("-");

            using Process process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("ExifTool could not be started.");
            // UTF-8 without a byte order mark keeps the first line clean. Disposing the writer
            // closes standard input, which ends the argument list, and this must happen before
            // waiting for exit.
            using (var input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)))
            {
                // A "\n" line end keeps a carriage return out of each argument.
                input.NewLine = "\n";
                // Declares the file names in the arguments as UTF-8, ahead of every other
                // argument.
                input.WriteLine("-charset");
                input.WriteLine("filename=utf8");
                foreach (string argument in arguments)
                {
                    input.WriteLine(argument);
                }
            }

            // Both streams are drained asynchronously before waiting, so a full output or error
            // pipe cannot stall ExifTool until the timeout.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(Timeout))
            {
                process.Kill(true);
                throw new TimeoutException("ExifTool did not finish in time.");
            }
            // The untimed wait after a successful timed one lets the redirected stream reading
            // finish.
            process.WaitForExit();

            if (process.ExitCode != 0)
            {
                // error.Result blocks until standard error has been read to its end.
                throw new InvalidOperationException($"ExifTool failed ({process.ExitCode}): {error.Result.Trim()}");
            }
            return output.Result;
        }
    }
}
