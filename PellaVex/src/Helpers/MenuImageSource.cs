using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PellaVex.Helpers;

/// <summary>
/// The item-image bytes are the same for every tile, every rebind and every
/// cart line that uses the picture — and the card grid grouped by parent
/// category can rebuild its whole page on each product-count change. Remember
/// each decoded image by URL: never re-download or re-decode, and hand
/// Image.Source one SHARED instance.
/// </summary>
public static class MenuImageSource
{
    private static readonly Dictionary<string, ImageSource> Cache = new(StringComparer.Ordinal);

    /// <summary>
    /// Posters that failed to load. Remember the miss so the same bad URL is
    /// not resolved again on every tile, rebind and cart line.
    /// </summary>
    private static readonly HashSet<string> Failed = new(StringComparer.Ordinal);

    /// <summary>Server's no-image placeholder name. Not a real poster.</summary>
    public const string ServerNoImageFile = "0.jpg";

    /// <summary>Pixel width posters are decoded at.</summary>
    public const int DecodeWidth = 400;

    /// <summary>
    /// Turns a poster URL into an ImageSource, or null when there is none.
    /// Defaults to loading straight from the URL; the host may replace it.
    /// </summary>
    public static Func<string, ImageSource?> Resolver { get; set; } = LoadFromUrl;

    /// <summary>Gets the shared image for a resolved poster URL, or null when there is none.</summary>
    public static ImageSource? Get(string url)
    {
        if (!IsRealImage(url))
        {
            return null;
        }

        // Keys are trimmed, so "a.jpg " and "a.jpg" share one cache entry.
        string key = url.Trim();
        lock (Cache)
        {
            if (Failed.Contains(key))
            {
                return null;
            }

            if (Cache.TryGetValue(key, out ImageSource? hit))
            {
                return hit;
            }
        }

        // The resolver runs outside the lock so a slow load does not block other lookups; two
        // callers racing on the same URL may both resolve it, and the last one stored wins.
        ImageSource? image;
        try
        {
            image = Resolver(key);
        }
        catch
        {
            // A throwing resolver is treated like one that returns null: the URL is remembered as
            // failed.
            image = null;
        }

        lock (Cache)
        {
            if (image is null)
            {
                // A failure stays remembered until MarkFailed is undone by Reset; no retry happens
                // otherwise.
                Failed.Add(key);
            }
            else
            {
                Cache[key] = image;
            }
        }

        return image;
    }

    /// <summary>
    /// Called when a poster fails to decode or download. Evict any stale cached
    /// entry and remember the miss, so later tiles show the no-image fallback
    /// once instead of retrying the same dead URL.
    /// </summary>
    public static void MarkFailed(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        string key = url.Trim();
        lock (Cache)
        {
            Cache.Remove(key);
            Failed.Add(key);
        }
    }

    /// <summary>True when a prior attempt at this URL is known to fail, so callers can skip the rebind.</summary>
    public static bool HasFailed(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        lock (Cache)
        {
            return Failed.Contains(url.Trim());
        }
    }

    /// <summary>Test seam: drop every remembered picture.</summary>
    public static void Reset()
    {
        lock (Cache)
        {
            Cache.Clear();
            Failed.Clear();
        }
    }

    /// <summary>
    /// True when <paramref name="fileOrUrl"/> names a real poster, not the
    /// server's no-image sentinel. Accepts a full image URL or a bare file name.
    /// </summary>
    public static bool IsRealImage(string? fileOrUrl)
    {
        if (string.IsNullOrWhiteSpace(fileOrUrl))
        {
            return false;
        }

        string t = fileOrUrl.Trim();
        int slash = t.LastIndexOfAny(['/', '\\']);
        string name = slash >= 0 ? t[(slash + 1)..] : t;
        int query = name.IndexOfAny(['?', '#']);
        if (query >= 0)
        {
            name = name[..query];
        }

        return name.Length > 0 && !string.Equals(name, ServerNoImageFile, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Loads a poster URL into a BitmapImage scaled to DecodeWidth, so a tile
    /// does not decode a full-resolution photo. An invalid URL or a load that
    /// throws yields null, so the caller keeps its fallback.
    /// </summary>
    public static ImageSource? LoadFromUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
        {
            return null;
        }

        try
        {
            BitmapImage bitmap = new();
            bitmap.BeginInit();
            bitmap.UriSource = uri;
            // Only the width is set, so the height scales in proportion to the source image.
            bitmap.DecodePixelWidth = DecodeWidth;
            bitmap.EndInit();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }
}
