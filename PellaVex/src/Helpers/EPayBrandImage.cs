using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PellaVex.ViewModels;

namespace PellaVex.Helpers;

/// <summary>
/// Logos of the e-pay and delivery methods, read from Assets/epay beside the executable. A logo
/// that is not there gives null, and the tile shows its name alone.
/// </summary>
public static class EPayBrandImage
{
    public static ImageSource? Load(string? iconFile)
    {
        if (string.IsNullOrWhiteSpace(iconFile))
        {
            return null;
        }

        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "epay", iconFile);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            // Loads the file at once, so it is not held open while the window shows.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The logo of a method named as in the e-pay window's catalog, e.g. "Food Panda".</summary>
    public static ImageSource? LoadMethod(string? method) =>
        Load(PaymentEPayViewModel.Catalog.FirstOrDefault(c => string.Equals(c.method, method?.Trim(), StringComparison.OrdinalIgnoreCase)).icon);
}
