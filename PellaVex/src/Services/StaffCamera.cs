using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PellaVex.Services;

/// <summary>
/// Camera helpers for staff attendance photos: choosing the capture device and encoding frames to JPEG.
/// </summary>
public static class StaffCamera
{
    public readonly record struct Device(string Id, bool Front);

    /// <summary>The default capture target: the first front camera with an id, else the first
    /// camera with an id. Returns <c>null</c> — not the empty id — when no camera has a usable id.</summary>
    public static string? PreferId(IReadOnlyList<Device> devices)
    {
        // Entries with an empty id are skipped in both passes, so a front camera without an id
        // loses to any camera with one.
        foreach (var device in devices)
            if (device.Front && device.Id.Length > 0) return device.Id;
        foreach (var device in devices)
            if (device.Id.Length > 0) return device.Id;
        return null;
    }

    /// <summary>BGRA pixels -> JPEG bytes for upload.</summary>
    public static byte[] EncodeJpeg(byte[] bgra, int width, int height)
    {
        // Stride is width * 4; the buffer must hold at least width * height * 4 bytes or Create
        // throws.
        var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32,
            null, bgra, width * 4);
        // Quality 70 trades image detail for smaller upload size.
        var encoder = new JpegBitmapEncoder { QualityLevel = 70 };
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new System.IO.MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
}
