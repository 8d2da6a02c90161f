/*
 * Lists mapped network drives, connected or not, as NetworkDriveInfo items. Drives the system
 * reports as network drives are added first, with their UNC path and ready state. Then each
 * one-letter subkey under HKCU\Network that is not already listed is added as disconnected, with
 * its stored RemotePath. Create builds each label, and the merged list is sorted by letter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace MapPhotoExplorer.Helpers
{
    /// <summary>
    /// 割り当て済みネットワークドライブの列挙（未接続のものも含む）。
    /// Connected drives come from the drive list with their UNC path from WNetGetConnection;
    /// remembered mappings that are not connected now come from HKCU\Network.
    /// </summary>
    public static class NetworkDriveHelper
    {
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

        public static List<NetworkDriveInfo> GetAllNetworkDrives()
        {
            var drives = new List<NetworkDriveInfo>();
            try
            {
                foreach (DriveInfo drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Network))
                {
                    // "Z:\" becomes "Z:", the form passed to WNetGetConnection and used when
                    // comparing registry names.
                    string letter = drive.Name.TrimEnd('\\');
                    string remote = GetRemotePath(letter);
                    bool ready = IsReady(drive);
                    drives.Add(Create(letter, remote, ready));
                }

                using RegistryKey? network = Registry.CurrentUser.OpenSubKey("Network");
                if (network != null)
                {
                    foreach (string name in network.GetSubKeyNames())
                    {
                        string letter = name.ToUpperInvariant() + ":";
                        // Only one-character key names are drive letters; a letter already found
                        // connected is skipped so that it appears once.
                        if (name.Length != 1 || drives.Any(d => string.Equals(d.DriveLetter, letter, StringComparison.OrdinalIgnoreCase)))
                        {
                            continue;
                        }
                        using RegistryKey? mapping = network.OpenSubKey(name);
                        // A missing or non-string RemotePath leaves the label as the bare letter.
                        string remote = mapping?.GetValue("RemotePath") as string ?? string.Empty;
                        drives.Add(Create(letter, remote, false));
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure keeps the drives collected before it.
                AppLogger.Warn($"Error listing network drives: {ex.Message}", ex);
            }

            // Sorting puts the two sources into a single letter order.
            return drives.OrderBy(d => d.DriveLetter, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>表示名は Explorer と同じく「共有名 (\\サーバー) (Z:)」、未接続なら切断表示</summary>
        private static NetworkDriveInfo Create(string letter, string remote, bool connected)
        {
            string name = $"{letter}";
            if (!string.IsNullOrEmpty(remote))
            {
                string trimmed = remote.TrimEnd('\\');
                int split = trimmed.LastIndexOf('\\');
                // Example: "\\server\share\" trims to "\\server\share", whose last backslash is at
                // 8, giving "share (\\server) (Z:)". In "\\server" the last backslash is at 1, so
                // it stays whole as "\\server (Z:)".
                name = split > 1
                    ? $"{trimmed[(split + 1)..]} ({trimmed[..split]}) ({letter})"
                    : $"{trimmed} ({letter})";
            }

            return new NetworkDriveInfo
            {
                DriveLetter = letter,
                NetworkPath = remote,
                DisplayName = connected ? name : LocalizationHelper.ErrorMessages.NetworkDriveDisconnected(name),
                IsConnected = connected
            };
        }

        private static string GetRemotePath(string letter)
        {
            var remote = new StringBuilder(512);
            int length = remote.Capacity;
            // The buffer holds 512 characters; any nonzero result leaves the remote path empty.
            return WNetGetConnection(letter, remote, ref length) == 0 ? remote.ToString() : string.Empty;
        }

        private static bool IsReady(DriveInfo drive)
        {
            try
            {
                // An exception here is logged and counted as not ready, so the drive is shown as
                // disconnected.
                return drive.IsReady;
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error checking network drive {drive.Name}: {ex.Message}", ex);
                return false;
            }
        }
    }
}

namespace MapPhotoExplorer
{
    /// <summary>
    /// One drive entry. IsConnected is false for remembered mappings and for listed drives that
    /// were not ready.
    /// </summary>
    public class NetworkDriveInfo
    {
        public string DriveLetter { get; set; } = string.Empty;
        public string NetworkPath { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public bool IsConnected { get; set; } = false;
    }
}
