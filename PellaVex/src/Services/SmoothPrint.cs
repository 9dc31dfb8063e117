/*
 * Turns one receipt line into ESC/POS raster bytes drawn with a WPF font instead of the printer's
 * built-in font. EncodeLine skips blank and rule-only lines and splits the text into a left part
 * and an optional right-aligned part. RenderPages then runs on a shared STA thread: it wraps the
 * left part to the space left over, draws each wrapped line into a 1-bit bitmap, and stretches
 * that bitmap for double width. Each bitmap becomes its own GS v 0 block, and the blocks are
 * concatenated.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PellaVex.Services;

/// <summary>
/// Smoother receipt output. Font mode changes text rendering only; commands around the text stay ESC/POS.
/// </summary>
public static class SmoothPrint
{
    /// <summary>
    /// Owns one background STA thread running a WPF dispatcher, shared by every render call.
    /// </summary>
    private static class StaQueue
    {
        private static Dispatcher? _dispatcher;
        static StaQueue()
        {
            Dispatcher? created = null;
            var started = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                created = Dispatcher.CurrentDispatcher;
                started.Set();
                Dispatcher.Run();
            })
            { IsBackground = true, Name = "SmoothPrint" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Blocks until the thread has captured its dispatcher, so _dispatcher is set before
            // any Run call.
            started.WaitOne();
            _dispatcher = created;
        }

        public static void Run(Action action)
        {
            var dispatcher = _dispatcher ?? throw new InvalidOperationException("Smooth print thread is not ready.");
            // Calls already on the dispatcher thread run directly.
            if (dispatcher.CheckAccess())
            {
                action();
                return;
            }
            // The exception is caught on the STA thread and thrown again on the calling thread, so
            // callers see render failures as their own.
            Exception? error = null;
            dispatcher.Invoke(() =>
            {
                try { action(); }
                catch (Exception ex) { error = ex; }
            });
            if (error is not null) throw error;
        }
    }

    /// <summary>
    /// Full paper width in dots; 576 / 8 gives 72 bytes per raster row.
    /// </summary>
    public const int PaperDots = 576;
    /// <summary>
    /// Base line height in dots at height scale 1; taller scales multiply it, e.g. scale 2 gives
    /// 48.
    /// </summary>
    private const int LineDots = 24;
    /// <summary>
    /// Line height for the double-width order-slip case, drawn at half width before stretching.
    /// </summary>
    private const int OrderSlipLineDots = 40;
    /// <summary>
    /// Share of the line height used as font size: a 24-dot line gets round(22.08) = 22 px.
    /// </summary>
    private const double FontFill = 0.92;

    /// <summary>
    /// Case-sensitive match; any other value, including null, keeps the printer font.
    /// </summary>
    public static bool UsesSmoothFont(string? printFont) => printFont == "smooth";

    /// <summary>
    /// Returns null when there is nothing worth rasterising.
    /// </summary>
    public static byte[]? EncodeLine(string? text, string align, int heightScale, int widthScale)
    {
        if (!ShouldRaster(text)) return null;
        var (left, right) = SplitParts(text!, align);
        var pages = RenderPages(left, right, align, heightScale, widthScale);
        if (pages.Count == 0) return null;
        using var output = new MemoryStream();
        foreach (var page in pages)
        {
            var raster = PackRaster(page);
            output.Write(raster, 0, raster.Length);
        }
        return output.ToArray();
    }

    public static bool ShouldRaster(string? text)
    {
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0) return false;
        // Lines made only of whitespace and at least one of . - = * count as rules, e.g. "-----"
        // or "= = =", and are not rasterised.
        if (Regex.IsMatch(trimmed, @"^[\s.\-=*]+$") && Regex.IsMatch(trimmed, @"[.\-=*]")) return false;
        return true;
    }

    public static (string Left, string Right) SplitParts(string text, string align)
    {
        var trimmed = (text ?? "").Trim();
        if (!string.Equals(align, "left", StringComparison.OrdinalIgnoreCase))
            return (Regex.Replace(trimmed, @"\s{2,}", " "), "");
        // The greedy first group splits at the last run of two or more spaces: "Coffee  x2   4.50"
        // gives left "Coffee x2" and right "4.50". Other alignments never get a right part.
        var match = Regex.Match(trimmed, @"^(.*\S)\s{2,}(\S.*)$");
        if (!match.Success) return (Regex.Replace(trimmed, @"\s{2,}", " "), "");
        return (Regex.Replace(match.Groups[1].Value, @"\s{2,}", " ").Trim(),
            match.Groups[2].Value.Trim());
    }

    private static List<bool[]> RenderPages(string left, string right, string align,
        int heightScale, int widthScale)
    {
        var pages = new List<bool[]>();
        // WPF RenderTargetBitmap / DrawingVisual require an STA thread. Service calls come from
        // Task.Run pool threads (no apartment), so marshal onto the one persistent STA queue.
        StaQueue.Run(() =>
        {
        // Only width 2 at height 1 takes the half-width-then-stretch path; width 2 at height 2
        // renders at full width with 48-dot lines.
        var doubleWidth = widthScale == 2 && heightScale == 1;
        var factor = doubleWidth ? 2 : 1;
        var lineDots = doubleWidth ? OrderSlipLineDots : LineDots * Math.Max(1, heightScale);
        // Rounds up to a multiple of 8: 40 stays 40, and a 20-dot value would become 24.
        var lineHeight = Math.Max(8, (int)Math.Ceiling(lineDots / 8.0) * 8);
        var width = PaperDots / factor;
        var fontPx = Math.Max(8, (int)Math.Round(lineHeight * FontFill));
        var typeface = new Typeface(new FontFamily("Malgun Gothic, Noto Sans KR, Segoe UI"),
            FontStyles.Normal, FontWeights.Medium, FontStretches.Normal);
        // The right part is measured with 8 extra dots as a gap before it.
        var rightWidth = string.IsNullOrEmpty(right) ? 0 : Measure(right, typeface, fontPx).Width + 8;
        // Takes 2-dot margins and the right column off the width, but never goes below one font
        // size, so at least a character fits.
        var available = Math.Max(fontPx, width - 4 - rightWidth - 4);
        var lines = Wrap(left, typeface, fontPx, available);
        for (var index = 0; index < lines.Count; index++)
        {
            // The right part is drawn only beside the first wrapped line.
            var rightCol = index == 0 ? right : "";
            var bitmap = DrawLine(lines[index], rightCol, align, typeface, fontPx, width, lineHeight);
            if (factor > 1) bitmap = StretchWidth(bitmap, width, lineHeight, factor);
            pages.Add(bitmap);
        }
        });
        return pages;
    }

    private static FormattedText Measure(string text, Typeface typeface, double fontPx) =>
        new(text, CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight,
            typeface, fontPx, Brushes.Black, 1.0);

    private static List<string> Wrap(string text, Typeface typeface, double fontPx, double maxWidth)
    {
        var characters = (text ?? "").ToCharArray();
        // Empty text still yields one blank line, so a bitmap is produced.
        if (characters.Length == 0) return [""];
        var lines = new List<string>();
        var current = "";
        foreach (var character in characters)
        {
            var candidate = current + character;
            // A line always keeps its first character, even if that character alone is wider than
            // maxWidth.
            if (current.Length > 0 && Measure(candidate, typeface, fontPx).Width > maxWidth)
            {
                lines.Add(current);
                current = character.ToString();
            }
            else current = candidate;
        }
        if (current.Length > 0) lines.Add(current);
        return lines.Count > 0 ? lines : [""];
    }

    private static bool[] DrawLine(string left, string right, string align,
        Typeface typeface, double fontPx, int width, int height)
    {
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
            // Centres the glyph box vertically: (24 − 22) / 2 = 1.
            var y = (height - fontPx) / 2;
            if (!string.IsNullOrEmpty(right))
            {
                context.DrawText(Measure(left, typeface, fontPx), new System.Windows.Point(2, y));
                var rightText = Measure(right, typeface, fontPx);
                context.DrawText(rightText, new System.Windows.Point(width - 2 - rightText.Width, y));
            }
            else if (string.Equals(align, "center", StringComparison.OrdinalIgnoreCase))
            {
                var text = Measure(left, typeface, fontPx);
                context.DrawText(text, new System.Windows.Point((width - text.Width) / 2, y));
            }
            else if (string.Equals(align, "right", StringComparison.OrdinalIgnoreCase))
            {
                var text = Measure(left, typeface, fontPx);
                context.DrawText(text, new System.Windows.Point(width - 2 - text.Width, y));
            }
            else context.DrawText(Measure(left, typeface, fontPx), new System.Windows.Point(2, y));
        }
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var pixels = new byte[width * height * 4];
        bitmap.CopyPixels(pixels, width * 4, 0);
        var bits = new bool[width * height];
        for (var index = 0; index < bits.Length; index++)
        {
            // Pbgra32 stores bytes as B, G, R, A; the white fill makes every pixel opaque, so
            // weighted luma below 128 becomes a black dot.
            var luma = 0.299 * pixels[index * 4 + 2] + 0.587 * pixels[index * 4 + 1] + 0.114 * pixels[index * 4];
            bits[index] = luma < 128;
        }
        return bits;
    }

    /// <summary>
    /// Repeats each pixel factor times across a row, turning a 288-dot line back into 576 so
    /// PackRaster's row width holds.
    /// </summary>
    private static bool[] StretchWidth(bool[] source, int sourceWidth, int height, int factor)
    {
        var targetWidth = sourceWidth * factor;
        var target = new bool[targetWidth * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < sourceWidth; x++)
            {
                var value = source[y * sourceWidth + x];
                for (var index = 0; index < factor; index++)
                    target[y * targetWidth + x * factor + index] = value;
            }
        return target;
    }

    private static byte[] PackRaster(bool[] bits)
    {
        // Bits are taken as full 576-dot rows, so height is the row count.
        var height = bits.Length / PaperDots;
        var bytesPerRow = PaperDots / 8;
        var packed = new byte[bytesPerRow * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < PaperDots; x++)
                if (bits[y * PaperDots + x]) packed[y * bytesPerRow + x / 8] |= (byte)(0x80 >> (x % 8));
        var result = new byte[8 + packed.Length];
        // GS v 0 header with normal mode, then bytes per row and dot rows as little-endian pairs;
        // a 24-row line gives 48 00 18 00.
        result[0] = 0x1D; result[1] = 0x76; result[2] = 0x30; result[3] = 0;
        result[4] = (byte)(bytesPerRow & 0xFF); result[5] = (byte)((bytesPerRow >> 8) & 0xFF);
        result[6] = (byte)(height & 0xFF); result[7] = (byte)((height >> 8) & 0xFF);
        Buffer.BlockCopy(packed, 0, result, 8, packed.Length);
        return result;
    }
}
