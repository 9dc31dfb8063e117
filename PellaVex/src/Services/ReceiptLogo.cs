using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>Logobild på kvittot. Lagras som egen fil och konverteras till ESC/POS-raster (<c>GS v 0</c>).</summary>
public static class ReceiptLogo
{
    public const string FilePrefix = "receipt-logo";

    /// <summary>Kopierar in <paramref name="sourcePath"/> i appens katalog (tidigare logofiler tas bort)
    /// och returnerar den sökvägen.</summary>
    public static string Import(string sourcePath)
    {
        AppPaths.EnsureDirectory();
        var extension = Path.GetExtension(sourcePath);
        if (extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)) extension = ".jpg";
        if (extension != ".png" && extension != ".jpg" && extension != ".bmp") extension = ".png";

        foreach (var old in Directory.GetFiles(AppPaths.DirectoryPath, FilePrefix + ".*"))
        {
            // A file that cannot be deleted is skipped; the copy below still overwrites a file
            // with the same extension.
            try { File.Delete(old); } catch (IOException) { }
        }

        var destination = AppPaths.GetFile(FilePrefix + extension.ToLowerInvariant());
        File.Copy(sourcePath, destination, overwrite: true);
        return destination;
    }

    /// <summary>Rastret att skriva före kvittotexten, eller <c>null</c> om ingen logo är vald
    /// (eller filen inte längre finns / inte kunde läsas — kvittot ska fortfarande skrivas ut).</summary>
    public static byte[]? TryEncode(SystemOption options)
    {
        var path = (options.LogoImagePath ?? "").Trim();
        if (path.Length == 0 || !File.Exists(path)) return null;

        try
        {
            // A width or height of zero or less falls back to 128, then both are clamped to 8..576
            // pixels, 576 being the raster width.
            var width = Clamp(options.LogoWidth, 128);
            var height = Clamp(options.LogoHeight, 128);
            return EncodeFile(path, width, height);
        }
        catch (Exception ex)
        {
            AppLog.Warn("[PRINT] logo: " + ex.Message);
            return null;
        }
    }

    public static byte[] EncodeFile(string path, int width, int height)
    {
        using var stream = File.OpenRead(path);
        var source = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        if (source.CanFreeze) source.Freeze();

        // Skala till exakt målstorleken (sträcker ut vid avvikande bildförhållande).
        // Pixlarna normaliseras sedan till Bgra32 innan de läses.
        var scaled = new TransformedBitmap(source, new System.Windows.Media.ScaleTransform((double)width / Math.Max(1, source.PixelWidth), (double)height / Math.Max(1, source.PixelHeight)));
        if (scaled.CanFreeze) scaled.Freeze();
        var converted = new FormatConvertedBitmap(scaled, PixelFormats.Bgra32, null, 0);
        if (converted.CanFreeze) converted.Freeze();
        var colorWidth = converted.PixelWidth;
        var colorHeight = converted.PixelHeight;
        var colorStride = colorWidth * 4;
        var colorPixels = new byte[colorStride * colorHeight];
        converted.CopyPixels(colorPixels, colorStride, 0);
        return Pack(colorPixels, colorWidth, colorHeight);
    }

    private static int Clamp(int value, int fallback) => Math.Clamp(value <= 0 ? fallback : value, 8, 576);

    /// <summary>BGRA → 1-bitars raster (8 punkter/byte, MSB först), centrerat på pappersbredden.
    /// En punkt blir svart när alfa ≥ 128 och luminansen &lt; 128.</summary>
    private static byte[] Pack(byte[] pixels, int width, int height)
    {
        const int TotalWidth = 576;
        var rowBytes = TotalWidth / 8;
        var raster = new byte[rowBytes * height];
        // Centres the image; for example a 400 px logo starts at (576-400)/2 = 88.
        var offset = Math.Max(0, (TotalWidth - width) / 2);

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var i = (y * width + x) * 4;
                if (pixels[i + 3] < 128) continue;
                // BT.601 luma weights on R, G and B; the bytes are in B, G, R, A order.
                var lum = 0.299 * pixels[i + 2] + 0.587 * pixels[i + 1] + 0.114 * pixels[i];
                if (lum >= 128) continue;
                var px = offset + x;
                if (px < 0 || px >= TotalWidth) continue;
                // MSB first: pixel 10 sets bit 0x80>>2 = 0x20 in byte 1 of its row.
                raster[y * rowBytes + (px >> 3)] |= (byte)(0x80 >> (px & 7));
            }
        }

        var packet = new byte[8 + raster.Length];
        // Header is GS v 0 with mode 0, then width in bytes (72) and height in dots, each low byte
        // first.
        packet[0] = 0x1D;
        packet[1] = (byte)'v';
        packet[2] = 0x30;
        packet[3] = 0x00;
        packet[4] = (byte)(rowBytes & 0xFF);
        packet[5] = (byte)((rowBytes >> 8) & 0xFF);
        packet[6] = (byte)(height & 0xFF);
        packet[7] = (byte)((height >> 8) & 0xFF);
        Buffer.BlockCopy(raster, 0, packet, 8, raster.Length);
        return packet;
    }
}
