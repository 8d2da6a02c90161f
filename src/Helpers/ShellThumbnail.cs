/*
 * Gets a file's thumbnail from the Windows shell as a frozen WPF bitmap, or as JPEG bytes.
 * GetThumbnail parses the path into a shell item and asks its image factory for an HBITMAP of the
 * given size. It converts that into a BitmapSource and frees the native handles in finally.
 * GetThumbnailJpegBytes encodes that result.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace MapPhotoExplorer.Helpers
{
    /// <summary>
    /// シェルのサムネイル取得（IShellItemImageFactory）。動画の 1 コマ目などを得る。
    /// </summary>
    public static class ShellThumbnail
    {
        [Flags]
        private enum SIIGBF
        {
            /// <summary>
            /// Zero is the default resize-to-fit behaviour; it is combined with ThumbnailOnly when
            /// that is requested.
            /// </summary>
            ResizeToFit = 0x00,
            ThumbnailOnly = 0x08,
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SIZE
        {
            public int cx;
            public int cy;
        }

        [ComImport]
        [Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItemImageFactory
        {
            /// <summary>
            /// Returns the HRESULT, so a failure is checked without an exception.
            /// </summary>
            [PreserveSig]
            int GetImage(SIZE size, SIIGBF flags, out IntPtr phbm);
        }

        /// <summary>
        /// Passed as the requested interface, so the parsed item comes back as an image factory.
        /// </summary>
        private static readonly Guid IShellItemImageFactoryGuid = new("bcc18b79-ba16-442f-80c4-8a59c30c463b");

        /// <summary>
        /// PreserveSig = false turns a failing HRESULT into an exception, which the catch in
        /// GetThumbnail turns into null.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern void SHCreateItemFromParsingName(
            string pszPath, IntPtr pbc, [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
            [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory ppv);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// The shell's thumbnail of the file fitted into width x height, frozen; with
        /// <paramref name="thumbnailOnly"/> no icon is given in its place. Null when there is none.
        /// </summary>
        public static BitmapSource? GetThumbnail(string filePath, int width, int height, bool thumbnailOnly)
        {
            IntPtr hBitmap = IntPtr.Zero;
            IShellItemImageFactory? factory = null;
            try
            {
                // The path is made absolute against the current directory before the shell parses
                // it.
                SHCreateItemFromParsingName(Path.GetFullPath(filePath), IntPtr.Zero, IShellItemImageFactoryGuid, out factory);
                SIIGBF flags = SIIGBF.ResizeToFit | (thumbnailOnly ? SIIGBF.ThumbnailOnly : 0);
                // A failing HRESULT and a zero handle both mean no image.
                if (factory.GetImage(new SIZE { cx = width, cy = height }, flags, out hBitmap) != 0 || hBitmap == IntPtr.Zero)
                {
                    return null;
                }

                BitmapSource source = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                // Frozen so it can be used on a thread other than the one that made it.
                source.Freeze();
                return source;
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error getting shell thumbnail for {filePath}: {ex.Message}", ex);
                return null;
            }
            finally
            {
                // The bitmap handle and the COM object are released on every path, including the
                // early null return.
                if (hBitmap != IntPtr.Zero)
                {
                    DeleteObject(hBitmap);
                }
                if (factory != null)
                {
                    Marshal.ReleaseComObject(factory);
                }
            }
        }

        /// <summary>サムネイルを JPEG にしたバイト列（取得できなければ空）</summary>
        public static byte[] GetThumbnailJpegBytes(string filePath, int maxWidth, int maxHeight, int quality)
        {
            // Icons are allowed in place of a thumbnail here, since thumbnailOnly is false.
            BitmapSource? thumbnail = GetThumbnail(filePath, maxWidth, maxHeight, false);
            if (thumbnail == null)
            {
                return Array.Empty<byte>();
            }

            // QualityLevel accepts 1 to 100.
            var encoder = new JpegBitmapEncoder { QualityLevel = quality };
            encoder.Frames.Add(BitmapFrame.Create(thumbnail));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            return stream.ToArray();
        }
    }
}
