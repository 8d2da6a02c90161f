using System;
using System.IO;
using System.Runtime.InteropServices;

namespace MapPhotoExplorer.Services
{
    /// <summary>
    /// 「送る」メニューのショートカット管理
    /// Paths chosen in Explorer's Send To menu reach the program as command-line arguments
    /// (App.StartupPaths).
    /// </summary>
    public static class SendToHelper
    {
        /// <summary>「送る」フォルダ内のショートカットのパス</summary>
        private static string ShortcutPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.SendTo), "MapPhotoExplorer.lnk");

        /// <summary>実行中のプログラムのパス</summary>
        private static string? ExePath => Environment.ProcessPath;

        /// <summary>
        /// When the Send To shortcut exists but points somewhere other than the running exe (the
        /// program was moved or updated to another folder), its target is rewritten. Nothing is
        /// created when the shortcut does not exist.
        /// </summary>
        public static void RepairIfNeeded()
        {
            try
            {
                string? exePath = ExePath;
                if (string.IsNullOrEmpty(exePath) || !File.Exists(ShortcutPath))
                {
                    return;
                }

                UseShortcut(shortcut =>
                {
                    string target = (string)shortcut.TargetPath;
                    if (!string.Equals(target, exePath, StringComparison.OrdinalIgnoreCase))
                    {
                        AppLogger.Info($"Repairing Send To shortcut: {target} -> {exePath}");
                        SetTarget(shortcut, exePath);
                    }
                });
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Error repairing Send To shortcut: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Creates (or rewrites) the Send To shortcut to the running exe. True when it was saved.
        /// </summary>
        public static bool Register()
        {
            try
            {
                string? exePath = ExePath;
                if (string.IsNullOrEmpty(exePath))
                {
                    return false;
                }

                UseShortcut(shortcut => SetTarget(shortcut, exePath));
                return File.Exists(ShortcutPath);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Error registering Send To shortcut: " + ex.Message, ex);
                return false;
            }
        }

        private static void SetTarget(dynamic shortcut, string exePath)
        {
            shortcut.TargetPath = exePath;
            shortcut.WorkingDirectory = Path.GetDirectoryName(exePath);
            shortcut.IconLocation = exePath + ",0";
            shortcut.Save();
        }

        /// <summary>Opens (or creates in memory) the shortcut through WScript.Shell.</summary>
        private static void UseShortcut(Action<dynamic> action)
        {
            Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null)
            {
                return;
            }

            dynamic? shell = Activator.CreateInstance(shellType);
            if (shell == null)
            {
                return;
            }

            try
            {
                dynamic shortcut = shell.CreateShortcut(ShortcutPath);
                try
                {
                    action(shortcut);
                }
                finally
                {
                    Marshal.ReleaseComObject(shortcut);
                }
            }
            finally
            {
                Marshal.ReleaseComObject(shell);
            }
        }
    }
}
