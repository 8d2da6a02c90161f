using System;
using System.IO;
using System.Text;

namespace MapPhotoExplorer.Services
{
    /// <summary>
    /// アプリケーションログ
    /// Writes timestamped lines to one log file a day in the app's local data folder. Calls come
    /// from the UI thread and from worker threads, so every write is serialised by one lock, and
    /// a failure to write is swallowed: logging must never stop the program.
    /// </summary>
    public static class AppLogger
    {
        private static readonly object _lock = new();

        /// <summary>ログの出力先フォルダ</summary>
        public static readonly string LogFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LormeRia", "MapPhotoExplorer", "logs");

        /// <summary>この値より詳細なレベルは書き出さない</summary>
        public static LogLevel MinimumLevel { get; set; } = LogLevel.Info;

        public static void Trace(string message, Exception? ex = null) => Write(LogLevel.Trace, message, ex);

        public static void Info(string message) => Write(LogLevel.Info, message, null);

        public static void Warn(string message, Exception? ex = null) => Write(LogLevel.Warning, message, ex);

        public static void Error(string message, Exception? ex = null) => Write(LogLevel.Error, message, ex);

        /// <summary>
        /// Deletes the log files last written more than <paramref name="days"/> days ago.
        /// </summary>
        public static void CleanupOldLogs(int days)
        {
            try
            {
                if (!Directory.Exists(LogFolder))
                {
                    return;
                }

                DateTime limit = DateTime.Now.AddDays(-days);
                foreach (string file in Directory.GetFiles(LogFolder, "*.log"))
                {
                    try
                    {
                        if (File.GetLastWriteTime(file) < limit)
                        {
                            File.Delete(file);
                        }
                    }
                    catch (Exception ex)
                    {
                        Warn($"Could not delete old log {file}: {ex.Message}", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Warn("Error cleaning up old logs: " + ex.Message, ex);
            }
        }

        private static void Write(LogLevel level, string message, Exception? ex)
        {
            if (level < MinimumLevel || MinimumLevel == LogLevel.None)
            {
                return;
            }

            DateTime now = DateTime.Now;
            StringBuilder line = new();
            line.Append(now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(" [").Append(level).Append("] ")
                .Append("[T").Append(Environment.CurrentManagedThreadId).Append("] ").Append(message);
            if (ex != null)
            {
                line.AppendLine().Append(ex);
            }
            line.AppendLine();

            lock (_lock)
            {
                try
                {
                    Directory.CreateDirectory(LogFolder);
                    File.AppendAllText(Path.Combine(LogFolder, $"MapPhotoExplorer_{now:yyyyMMdd}.log"), line.ToString(), Encoding.UTF8);
                }
                catch
                {
                    // ログが書けなくても処理は続ける
                }
            }
        }
    }
}
