/*
 * Checks that CleanupOldLogs(30) deletes a log last written 31 days ago and keeps one written 29
 * days ago, using GUID-named files in the real log folder that are deleted afterwards.
 */
namespace MapPhotoExplorer.Tests;

public class AppLoggerTests
{
    [Fact]
    public void CleanupOldLogs_RemovesOnlyLogsOlderThanTheLimit()
    {
        Directory.CreateDirectory(AppLogger.LogFolder);
        string oldLog = Path.Combine(AppLogger.LogFolder, $"old_{Guid.NewGuid():N}.log");
        string recentLog = Path.Combine(AppLogger.LogFolder, $"recent_{Guid.NewGuid():N}.log");
        File.WriteAllText(oldLog, "old");
        File.WriteAllText(recentLog, "recent");
        File.SetLastWriteTime(oldLog, DateTime.Now.AddDays(-31));
        File.SetLastWriteTime(recentLog, DateTime.Now.AddDays(-29));
        try
        {
            AppLogger.CleanupOldLogs(30);

            Assert.False(File.Exists(oldLog));
            Assert.True(File.Exists(recentLog));
        }
        finally
        {
            // File.Delete does not throw for a missing file, so this cleanup works whether or not
            // the old log was already removed.
            File.Delete(oldLog);
            File.Delete(recentLog);
        }
    }
}
