/*
 * Produces frozen, width-limited thumbnails that display upright. LoadImageWithOrientation is the
 * entry point. HEIC and HEIF files go first to LoadHeicImage, which uses ImageMagick to apply the
 * orientation and re-encode as JPEG. Anything else, or a HEIC that fails there, is decoded by WPF,
 * with the EXIF orientation read from the metadata and applied as a TransformedBitmap. If WPF
 * decoding throws, a plain decode without orientation is the last resort.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ImageMagick;

namespace MapPhotoExplorer
{
    /// <summary>
    /// 画像読み込み・サムネイル表示関連メソッド
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        #region Image Loading

        /// <summary>
        /// Returns null on any failure, so LoadImageWithOrientation falls back to WPF's own
        /// decoder.
        /// </summary>
        private BitmapSource? LoadHeicImage(string filePath, int maxWidth = 300)
        {
            try
            {
                using var image = new MagickImage(filePath);
                // AutoOrient bakes the orientation into the pixels, so the result needs no
                // rotation afterwards.
                image.AutoOrient();

                if (image.Width > maxWidth)
                {
                    // The height keeps the aspect ratio: 4032x3024 with maxWidth 300 becomes
                    // 300x225. Images no wider than maxWidth keep their size.
                    uint newHeight = (uint)(image.Height * ((double)maxWidth / image.Width));
                    image.Resize((uint)maxWidth, newHeight);
                }

                using var ms = new MemoryStream();
                // Re-encoded to JPEG in memory so BitmapImage can read it from the stream.
                image.Format = MagickFormat.Jpeg;
                image.Write(ms);
                ms.Position = 0;

                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole stream during EndInit, which lets the using block dispose
                // the stream on return. Freeze makes the bitmap usable from other threads.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = ms;
                bitmap.EndInit();
                bitmap.Freeze();

                return bitmap;
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error loading HEIC image: {ex.Message}", ex);
                return null;
            }
        }

        private BitmapSource? LoadImageWithOrientation(string filePath, int maxWidth = 300)
        {
            try
            {
                string extension = System.IO.Path.GetExtension(filePath).ToLower();

                if (extension == ".heic" || extension == ".heif")
                {
                    var heicResult = LoadHeicImage(filePath, maxWidth);
                    if (heicResult != null) return heicResult;
                }

                // Reading the whole file into memory means the file is not held open while WPF
                // decodes.
                byte[] imageBytes = File.ReadAllBytes(filePath);

                BitmapMetadata? metadata = null;

                using (var memStream = new MemoryStream(imageBytes))
                {
                    // This first pass only reads metadata from the first frame. The stream is then
                    // rewound and decoded a second time, scaled, into the bitmap that is returned.
                    BitmapDecoder decoder = BitmapDecoder.Create(memStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    BitmapFrame frame = decoder.Frames[0];
                    metadata = frame.Metadata as BitmapMetadata;

                    memStream.Seek(0, SeekOrigin.Begin);
                    BitmapImage bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    // DecodePixelWidth applies to the stored pixels before any rotation. A
                    // 4032x3024 photo with orientation 6 decodes to 300x225 and ends up 225x300
                    // after the turn.
                    bitmap.DecodePixelWidth = maxWidth;
                    bitmap.StreamSource = memStream;
                    bitmap.EndInit();
                    bitmap.Freeze();

                    if (metadata != null)
                    {
                        string orientationQuery = "System.Photo.Orientation";
                        object? orientation = null;
                        try
                        {
                            // If the orientation query throws, the bitmap is returned unrotated.
                            orientation = metadata.GetQuery(orientationQuery);
                        }
                        catch
                        {
                            return bitmap;
                        }

                        if (orientation != null)
                        {
                            ushort orientationValue = Convert.ToUInt16(orientation);

                            TransformedBitmap transformedBitmap = new TransformedBitmap();
                            transformedBitmap.BeginInit();
                            transformedBitmap.Source = bitmap;

                            // These are EXIF orientation values. 1 is upright and returned as is,
                            // 2 and 4 are mirrors, 3 is upside down, 6 and 8 need a quarter turn,
                            // and 5 and 7 combine a turn with a mirror. Values outside 1 to 8 also
                            // leave the image unrotated. In those early returns, the
                            // TransformedBitmap already begun is simply dropped.
                            switch (orientationValue)
                            {
                                case 1:
                                    return bitmap;
                                case 2:
                                    transformedBitmap.Transform = new ScaleTransform(-1, 1);
                                    break;
                                case 3:
                                    transformedBitmap.Transform = new RotateTransform(180);
                                    break;
                                case 4:
                                    transformedBitmap.Transform = new ScaleTransform(1, -1);
                                    break;
                                case 5:
                                    TransformGroup transformGroup5 = new TransformGroup();
                                    transformGroup5.Children.Add(new RotateTransform(90));
                                    transformGroup5.Children.Add(new ScaleTransform(-1, 1));
                                    transformedBitmap.Transform = transformGroup5;
                                    break;
                                case 6:
                                    transformedBitmap.Transform = new RotateTransform(90);
                                    break;
                                case 7:
                                    TransformGroup transformGroup7 = new TransformGroup();
                                    transformGroup7.Children.Add(new RotateTransform(270));
                                    transformGroup7.Children.Add(new ScaleTransform(-1, 1));
                                    transformedBitmap.Transform = transformGroup7;
                                    break;
                                case 8:
                                    transformedBitmap.Transform = new RotateTransform(270);
                                    break;
                                default:
                                    return bitmap;
                            }

                            transformedBitmap.EndInit();
                            transformedBitmap.Freeze();
                            return transformedBitmap;
                        }
                    }

                    return bitmap;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Error loading image with orientation: {ex.Message}", ex);
                // フォールバック
                byte[] fallbackBytes = File.ReadAllBytes(filePath);
                using var stream = new MemoryStream(fallbackBytes);
                BitmapImage fallback = new BitmapImage();
                fallback.BeginInit();
                fallback.CacheOption = BitmapCacheOption.OnLoad;
                fallback.DecodePixelWidth = maxWidth;
                fallback.StreamSource = stream;
                fallback.EndInit();
                fallback.Freeze();
                return fallback;
            }
        }

        #endregion
    }
}
