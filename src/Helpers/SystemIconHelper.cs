/*
 * Gets small and large shell icons for files, folders, drives and the This PC and Quick Access
 * folders. Path icons go through SHGetFileInfo by name, while shell folders are first parsed into
 * a PIDL. Both hand the returned HICON to ToImageSource, which converts, freezes and destroys it.
 * Errors are logged and give null.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MapPhotoExplorer.Helpers
{
    /// <summary>
    /// シェルのアイコン取得（SHGetFileInfo）。
    /// Every icon is returned frozen, so it can be made on a worker thread and used on the UI
    /// thread; null when the shell has none.
    /// </summary>
    public static class SystemIconHelper
    {
        /// <summary>
        /// SHGetFileInfo flags: return an icon and choose its size.
        /// </summary>
        private const uint SHGFI_ICON = 0x000000100;
        private const uint SHGFI_LARGEICON = 0x000000000;
        private const uint SHGFI_SMALLICON = 0x000000001;
        /// <summary>
        /// With this flag the shell works from the given attributes instead of the file on disk.
        /// </summary>
        private const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;
        /// <summary>
        /// Tells SHGetFileInfo that its first argument is a PIDL.
        /// </summary>
        private const uint SHGFI_PIDL = 0x000000008;
        /// <summary>
        /// Attributes passed with each path request; they only matter when SHGFI_USEFILEATTRIBUTES
        /// is set.
        /// </summary>
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x80;

        // シェルフォルダの解析名
        private const string ThisPcParsingName = "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}";
        /// <summary>
        /// Unlike the This PC name, this one carries the shell: prefix; both are handed to
        /// SHParseDisplayName.
        /// </summary>
        private const string QuickAccessParsingName = "shell:::{679f85cb-0220-4080-b29b-5540cc05aab6}";

        /// <summary>
        /// Mirrors the native structure field for field; the fixed 260- and 80-character buffers
        /// keep its size correct for cbFileInfo.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        /// <summary>
        /// A second binding to the wide entry point whose first argument is a PIDL instead of a
        /// string.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHGetFileInfoW")]
        private static extern IntPtr SHGetFileInfoPidl(IntPtr pidl, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        /// <summary>
        /// Returns an HRESULT; the PIDL it gives is COM memory, freed in GetShellFolderIcon's
        /// finally.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHParseDisplayName(string pszName, IntPtr pbc, out IntPtr ppidl, uint sfgaoIn, out uint psfgaoOut);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        public static ImageSource? GetPCIcon() => GetShellFolderIcon(ThisPcParsingName);

        public static ImageSource? GetQuickAccessIcon() => GetShellFolderIcon(QuickAccessParsingName);

        /// <summary>
        /// Drives and folders both use the directory attribute, so a missing one still gets a
        /// folder-style icon.
        /// </summary>
        public static ImageSource? GetDriveIcon(string drivePath) => GetPathIcon(drivePath, FILE_ATTRIBUTE_DIRECTORY, SHGFI_SMALLICON);

        public static ImageSource? GetDirectoryIcon(string path) => GetPathIcon(path, FILE_ATTRIBUTE_DIRECTORY, SHGFI_SMALLICON);

        public static ImageSource? GetFileIcon(string path) => GetPathIcon(path, FILE_ATTRIBUTE_NORMAL, SHGFI_SMALLICON);

        public static ImageSource? GetDirectoryIconLarge(string path) => GetPathIcon(path, FILE_ATTRIBUTE_DIRECTORY, SHGFI_LARGEICON);

        public static ImageSource? GetFileIconLarge(string path) => GetPathIcon(path, FILE_ATTRIBUTE_NORMAL, SHGFI_LARGEICON);

        /// <summary>
        /// The icon of a file, folder or drive. A path that does not exist (or cannot be read) is
        /// asked for by its attributes and extension alone, so it still gets the generic icon.
        /// </summary>
        private static ImageSource? GetPathIcon(string path, uint attributes, uint sizeFlag)
        {
            try
            {
                uint flags = SHGFI_ICON | sizeFlag;
                // For a path that is not found, the flag makes the shell answer from the
                // attributes and extension alone: a missing "x.jpg" still gets the icon for .jpg
                // files.
                if (!File.Exists(path) && !Directory.Exists(path))
                {
                    flags |= SHGFI_USEFILEATTRIBUTES;
                }
                var info = new SHFILEINFO();
                // The return value is ignored; if the call fails, hIcon stays zero and
                // ToImageSource gives null.
                SHGetFileInfo(path, attributes, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(), flags);
                return ToImageSource(info.hIcon);
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error getting icon for {path}: {ex.Message}", ex);
                return null;
            }
        }

        private static ImageSource? GetShellFolderIcon(string parsingName)
        {
            IntPtr pidl = IntPtr.Zero;
            try
            {
                // A nonzero HRESULT or an empty PIDL means the folder name could not be parsed.
                if (SHParseDisplayName(parsingName, IntPtr.Zero, out pidl, 0, out _) != 0 || pidl == IntPtr.Zero)
                {
                    return null;
                }
                var info = new SHFILEINFO();
                // Attributes are 0 because the PIDL names an existing shell item.
                SHGetFileInfoPidl(pidl, 0, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(), SHGFI_PIDL | SHGFI_ICON | SHGFI_SMALLICON);
                return ToImageSource(info.hIcon);
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error getting shell folder icon {parsingName}: {ex.Message}", ex);
                return null;
            }
            finally
            {
                if (pidl != IntPtr.Zero)
                {
                    // Freed in finally, so it is released even when getting the icon throws.
                    Marshal.FreeCoTaskMem(pidl);
                }
            }
        }

        /// <summary>HICON を凍結済みの ImageSource に変換し、HICON を破棄する</summary>
        private static ImageSource? ToImageSource(IntPtr hIcon)
        {
            // With no icon handle, there is nothing to convert or destroy.
            if (hIcon == IntPtr.Zero)
            {
                return null;
            }
            try
            {
                BitmapSource source = Imaging.CreateBitmapSourceFromHIcon(hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                // Frozen so a worker thread can hand it to the UI thread.
                source.Freeze();
                return source;
            }
            finally
            {
                // The HICON is destroyed even when conversion throws; the exception then reaches
                // the caller's catch, which logs it and returns null.
                DestroyIcon(hIcon);
            }
        }
    }
}
