/*
 * Draws small country flags in code with System.Drawing and hands them to WPF. GetFlag normalizes
 * the code and returns a cached bitmap when there is one. Otherwise it draws a W×H bitmap through
 * one Draw routine or the gray fallback, adds a faint border and caches the result.
 * ToWpfBitmapSource turns a bitmap's pixels into a WPF BitmapSource, and GetFlagBitmapSource
 * chains the two. The static cache is shared by every caller, so each returned Bitmap belongs to
 * the cache for the life of the process.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MapPhotoExplorer
{
    /// <summary>
    /// 国コードから国旗画像を生成するヘルパークラス（外部ファイル・インターネット不要）
    /// </summary>
    public static class FlagHelper
    {
        /// <summary>
        /// Entries are never removed, and each unknown code gets its own entry holding the gray
        /// fallback. Callers receive these instances directly, so disposing one would break every
        /// later lookup of that code.
        /// </summary>
        private static readonly Dictionary<string, System.Drawing.Bitmap> _cache = new();
        /// <summary>
        /// Shapes are mostly placed relative to W and H, but the crosses, crescent, stars and rings
        /// also use fixed pixel sizes. Changing these values therefore rescales only part of each
        /// drawing.
        /// </summary>
        private const int W = 22, H = 15; // 標準旗サイズ 2:3 (22x15)

        /// <summary>
        /// Returns null for null or empty input without touching the cache; any other string yields
        /// a bitmap, either a drawn flag or the gray fallback.
        /// </summary>
        public static System.Drawing.Bitmap? GetFlag(string? countryCode)
        {
            if (string.IsNullOrEmpty(countryCode)) return null;

            // Lower-casing makes "JP" and "jp" share one cache entry and hit the same switch case.
            // The invariant culture keeps "IT" as "it" under a Turkish culture too.
            var key = countryCode.ToLowerInvariant();
            if (_cache.TryGetValue(key, out var cached)) return cached;

            var bmp = new System.Drawing.Bitmap(W, H);
            // The bitmap outlives this method because it goes into the cache, while the Graphics
            // drawing on it is disposed when the method returns.
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;

            switch (key)
            {
                case "jp": DrawJP(g); break;
                case "us": DrawUS(g); break;
                case "de": DrawDE(g); break;
                case "fr": DrawFR(g); break;
                case "es": DrawES(g); break;
                case "it": DrawIT(g); break;
                case "kr": DrawKR(g); break;
                case "nl": DrawNL(g); break;
                case "pl": DrawPL(g); break;
                case "se": DrawSE(g); break;
                case "no": DrawNO(g); break;
                case "dk": DrawDK(g); break;
                case "fi": DrawFI(g); break;
                case "cz": DrawCZ(g); break;
                case "tr": DrawTR(g); break;
                case "cn": DrawCN(g); break;
                case "tw": DrawTW(g); break;
                case "pt": DrawPT(g); break;
                // Any code without a case, e.g. "gb", gets a plain light-gray rectangle and is
                // cached like a real flag.
                default: DrawDefault(g); break;
            }

            // Drawn after the switch so the outline sits on top of every flag, the fallback
            // included.
            AddBorder(g);

            _cache[key] = bmp;
            return bmp;
        }

        /// <summary>
        /// Locks the whole bitmap as 32bpp ARGB, whose bytes per pixel lie in memory as B, G, R, A,
        /// matching WPF's Bgra32, so no conversion is needed. Returns null for null input.
        /// </summary>
        public static BitmapSource? ToWpfBitmapSource(System.Drawing.Bitmap? bitmap)
        {
            if (bitmap == null) return null;
            var data = bitmap.LockBits(
                new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height),
                System.Drawing.Imaging.ImageLockMode.ReadOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            // At 96 DPI one pixel is one device-independent unit, so a 22×15 flag displays as
            // 22×15 units; the buffer length is stride times height.
            var source = BitmapSource.Create(
                data.Width, data.Height, 96, 96,
                PixelFormats.Bgra32, null,
                data.Scan0, data.Stride * data.Height, data.Stride);
            // The lock must be released, otherwise the cached bitmap stays locked and the next
            // LockBits on it fails.
            bitmap.UnlockBits(data);
            return source;
        }

        /// <summary>
        /// Builds a new BitmapSource on every call, even though the Bitmap behind it comes from the
        /// cache.
        /// </summary>
        public static BitmapSource? GetFlagBitmapSource(string? countryCode) =>
            ToWpfBitmapSource(GetFlag(countryCode));

        // ---- ヘルパー ----
        private static void FillRect(Graphics g, System.Drawing.Color color, float x, float y, float w, float h)
        {
            using var brush = new System.Drawing.SolidBrush(color);
            g.FillRectangle(brush, x, y, w, h);
        }

        private static void FillCircle(Graphics g, System.Drawing.Color color, float cx, float cy, float r)
        {
            using var brush = new System.Drawing.SolidBrush(color);
            g.FillEllipse(brush, cx - r, cy - r, r * 2, r * 2);
        }

        private static void AddBorder(Graphics g)
        {
            using var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(60, 0, 0, 0), 0.5f);
            // W - 1 and H - 1 keep the right and bottom edges inside the bitmap: the corners are
            // (0,0) and (21,14).
            g.DrawRectangle(pen, 0, 0, W - 1, H - 1);
        }

        // ---- 各国旗 ----
        private static void DrawJP(Graphics g)
        {
            FillRect(g, System.Drawing.Color.White, 0, 0, W, H);
            // 日の丸 (中央)
            FillCircle(g, System.Drawing.Color.FromArgb(188, 0, 45), W / 2f, H / 2f, H * 0.28f);
        }

        private static void DrawUS(Graphics g)
        {
            // Thirteen stripes of 15/13 ≈ 1.154 px. Even indices, including the first (0) and the
            // last (12), are colored and odd ones white, each 0.5 px taller so antialiased
            // neighbours leave no seam. The canton drawn afterwards covers 9.9 px by seven stripes
            // (≈ 8.08 px).
            float stripeH = (float)H / 13;
            for (int i = 0; i < 13; i++)
            {
                FillRect(g, i % 2 == 0
                    ? System.Drawing.Color.FromArgb(178, 34, 52)
                    : System.Drawing.Color.White,
                    0, i * stripeH, W, stripeH + 0.5f);
            }
            // 青枠 (左上)
            FillRect(g, System.Drawing.Color.FromArgb(60, 59, 110), 0, 0, W * 0.45f, stripeH * 7);
        }

        private static void DrawDE(Graphics g)
        {
            // Three bands start at y = 0, 5 and 10, each 5.5 px tall so it overlaps the next; the
            // last band's overflow past 15 px is clipped by the bitmap edge. DrawNL uses the same
            // layout.
            float h = H / 3f;
            FillRect(g, System.Drawing.Color.Black, 0, 0, W, h + 0.5f);
            FillRect(g, System.Drawing.Color.FromArgb(221, 0, 0), 0, h, W, h + 0.5f);
            FillRect(g, System.Drawing.Color.FromArgb(255, 206, 0), 0, h * 2, W, h + 0.5f);
        }

        private static void DrawFR(Graphics g)
        {
            // Three columns of 22/3 ≈ 7.33 px, each widened by 0.5 px and painted left to right so
            // every column covers the previous one's overlap; DrawIT repeats this.
            float w = W / 3f;
            FillRect(g, System.Drawing.Color.FromArgb(0, 85, 164), 0, 0, w + 0.5f, H);
            FillRect(g, System.Drawing.Color.White, w, 0, w + 0.5f, H);
            FillRect(g, System.Drawing.Color.FromArgb(239, 65, 53), w * 2, 0, w + 0.5f, H);
        }

        private static void DrawES(Graphics g)
        {
            // Quarter height 3.75 px: the top band runs 0–4.25 and the middle band runs
            // 3.75–11.75, twice as tall. The bottom band starts at 11.25, so the middle spans half
            // the flag.
            float h = H / 4f;
            FillRect(g, System.Drawing.Color.FromArgb(170, 21, 27), 0, 0, W, h + 0.5f);
            FillRect(g, System.Drawing.Color.FromArgb(241, 191, 0), 0, h, W, h * 2 + 0.5f);
            FillRect(g, System.Drawing.Color.FromArgb(170, 21, 27), 0, h * 3, W, h + 0.5f);
        }

        private static void DrawIT(Graphics g)
        {
            float w = W / 3f;
            FillRect(g, System.Drawing.Color.FromArgb(0, 140, 69), 0, 0, w + 0.5f, H);
            FillRect(g, System.Drawing.Color.White, w, 0, w + 0.5f, H);
            FillRect(g, System.Drawing.Color.FromArgb(205, 33, 42), w * 2, 0, w + 0.5f, H);
        }

        private static void DrawKR(Graphics g)
        {
            FillRect(g, System.Drawing.Color.White, 0, 0, W, H);
            // Radius 15 × 0.28 = 4.2 px around (11, 7.5); the circle is filled twice, each time
            // clipped to one half of its bounding box, upper then lower.
            float cx = W / 2f, cy = H / 2f, r = H * 0.28f;
            g.SetClip(new System.Drawing.RectangleF(cx - r, cy - r, r * 2, r));
            FillCircle(g, System.Drawing.Color.FromArgb(205, 46, 58), cx, cy, r);
            // ResetClip is required before the next SetClip and before AddBorder, since a
            // lingering clip would hide later drawing.
            g.ResetClip();
            g.SetClip(new System.Drawing.RectangleF(cx - r, cy, r * 2, r));
            FillCircle(g, System.Drawing.Color.FromArgb(0, 71, 160), cx, cy, r);
            g.ResetClip();
        }

        private static void DrawNL(Graphics g)
        {
            float h = H / 3f;
            FillRect(g, System.Drawing.Color.FromArgb(174, 28, 40), 0, 0, W, h + 0.5f);
            FillRect(g, System.Drawing.Color.White, 0, h, W, h + 0.5f);
            FillRect(g, System.Drawing.Color.FromArgb(33, 70, 139), 0, h * 2, W, h + 0.5f);
        }

        private static void DrawPL(Graphics g)
        {
            // Two halves of 7.5 px; the top band is drawn 8 px tall and then overdrawn from 7.5 by
            // the bottom band.
            float h = H / 2f;
            FillRect(g, System.Drawing.Color.White, 0, 0, W, h + 0.5f);
            FillRect(g, System.Drawing.Color.FromArgb(220, 20, 60), 0, h, W, h + 0.5f);
        }

        private static void DrawSE(Graphics g)
        {
            FillRect(g, System.Drawing.Color.FromArgb(0, 106, 167), 0, 0, W, H);
            // The vertical arm is centered at 22 × 0.36 = 7.92 px, left of the middle, and both
            // arms are 6 px wide. DrawDK and DrawFI use the same center with 5 px arms.
            float cx = W * 0.36f, cy = H / 2f;
            float crossW = 3f, crossH = 3f;
            FillRect(g, System.Drawing.Color.FromArgb(254, 204, 2), 0, cy - crossH, W, crossH * 2);
            FillRect(g, System.Drawing.Color.FromArgb(254, 204, 2), cx - crossW, 0, crossW * 2, H);
        }

        private static void DrawNO(Graphics g)
        {
            FillRect(g, System.Drawing.Color.FromArgb(186, 12, 47), 0, 0, W, H);
            // A 7 px white cross is drawn first and a 3 px cross on top, leaving 2 px of white on
            // each side; reversing the order would hide the inner cross.
            float cx = W * 0.36f, cy = H / 2f;
            FillRect(g, System.Drawing.Color.White, 0, cy - 3.5f, W, 7f);
            FillRect(g, System.Drawing.Color.White, cx - 3.5f, 0, 7f, H);
            FillRect(g, System.Drawing.Color.FromArgb(0, 32, 91), 0, cy - 1.5f, W, 3f);
            FillRect(g, System.Drawing.Color.FromArgb(0, 32, 91), cx - 1.5f, 0, 3f, H);
        }

        private static void DrawDK(Graphics g)
        {
            FillRect(g, System.Drawing.Color.FromArgb(198, 12, 48), 0, 0, W, H);
            float cx = W * 0.36f, cy = H / 2f;
            float crossW = 2.5f, crossH = 2.5f;
            FillRect(g, System.Drawing.Color.White, 0, cy - crossH, W, crossH * 2);
            FillRect(g, System.Drawing.Color.White, cx - crossW, 0, crossW * 2, H);
        }

        private static void DrawFI(Graphics g)
        {
            FillRect(g, System.Drawing.Color.White, 0, 0, W, H);
            float cx = W * 0.36f, cy = H / 2f;
            float crossW = 2.5f, crossH = 2.5f;
            FillRect(g, System.Drawing.Color.FromArgb(0, 47, 108), 0, cy - crossH, W, crossH * 2);
            FillRect(g, System.Drawing.Color.FromArgb(0, 47, 108), cx - crossW, 0, crossW * 2, H);
        }

        private static void DrawCZ(Graphics g)
        {
            // Two halves as in DrawPL, then a triangle from both left corners to (9.9, 7.5)
            // painted over them.
            float h = H / 2f;
            FillRect(g, System.Drawing.Color.White, 0, 0, W, h + 0.5f);
            FillRect(g, System.Drawing.Color.FromArgb(215, 20, 53), 0, h, W, h + 0.5f);
            // 三角
            using var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(17, 69, 126));
            var pts = new[]
            {
                new System.Drawing.PointF(0, 0),
                new System.Drawing.PointF(W * 0.45f, H / 2f),
                new System.Drawing.PointF(0, H)
            };
            g.FillPolygon(brush, pts);
        }

        private static void DrawTR(Graphics g)
        {
            FillRect(g, System.Drawing.Color.FromArgb(227, 10, 23), 0, 0, W, H);
            // White disk of radius 4.5 at x = 8.8, overdrawn by a field-colored disk of radius 3.3
            // shifted 1.5 px right, leaving a crescent open to the right. A small white disk of
            // radius 1.5 then sits at x = 14.5.
            float cx = W * 0.4f, cy = H / 2f;
            FillCircle(g, System.Drawing.Color.White, cx, cy, 4.5f);
            FillCircle(g, System.Drawing.Color.FromArgb(227, 10, 23), cx + 1.5f, cy, 3.3f);
            FillCircle(g, System.Drawing.Color.White, cx + 5.7f, cy, 1.5f);
        }

        private static void DrawCN(Graphics g)
        {
            // Star positions and radii below are absolute pixels and do not scale with W and H.
            FillRect(g, System.Drawing.Color.FromArgb(238, 28, 37), 0, 0, W, H);
            // 大星 (5角の代替として円で表現)
            FillCircle(g, System.Drawing.Color.FromArgb(255, 255, 0), 4.4f, 4.5f, 2.2f);
            // 小星
            foreach (var (x, y) in new[] { (7.7f, 2.25f), (9.24f, 4.2f), (9.24f, 6.75f), (7.7f, 8.7f) })
                FillCircle(g, System.Drawing.Color.FromArgb(255, 255, 0), x, y, 1.0f);
        }

        private static void DrawTW(Graphics g)
        {
            FillRect(g, System.Drawing.Color.FromArgb(254, 0, 0), 0, 0, W, H);
            // The canton is 9.9 × 8.25 px; the white disk of radius 2.5 at its center is covered
            // by a disk of radius 1.5, leaving a 1 px white ring.
            float squareW = W * 0.45f;
            float squareH = H * 0.55f;
            FillRect(g, System.Drawing.Color.FromArgb(0, 0, 149), 0, 0, squareW, squareH);
            FillCircle(g, System.Drawing.Color.White, squareW / 2f, squareH / 2f, 2.5f);
            FillCircle(g, System.Drawing.Color.FromArgb(0, 0, 149), squareW / 2f, squareH / 2f, 1.5f);
        }

        private static void DrawPT(Graphics g)
        {
            // Split at 22 × 0.4 = 8.8 px: the left part is 9.3 px wide and the right starts at
            // 8.8, overlapping by 0.5 px.
            FillRect(g, System.Drawing.Color.FromArgb(0, 102, 0), 0, 0, W * 0.4f + 0.5f, H);
            FillRect(g, System.Drawing.Color.FromArgb(255, 0, 0), W * 0.4f, 0, W * 0.6f + 0.5f, H);
            // Nested disks on the split line, largest first (radius 4.2, then 2.7, then 0.8), so
            // each smaller one stays visible.
            float cx = W * 0.4f, cy = H / 2f, r = H * 0.28f;
            FillCircle(g, System.Drawing.Color.FromArgb(255, 221, 0), cx, cy, r);
            FillCircle(g, System.Drawing.Color.FromArgb(255, 0, 0), cx, cy, 2.7f);
            FillCircle(g, System.Drawing.Color.White, cx, cy, 0.8f);
        }

        private static void DrawDefault(Graphics g)
        {
            FillRect(g, System.Drawing.Color.LightGray, 0, 0, W, H);
        }
    }
}
