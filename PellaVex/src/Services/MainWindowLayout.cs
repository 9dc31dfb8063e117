using System.Text.Json;
using System.Windows;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>
/// Places the main window for the chosen window mode: Full is borderless over the whole primary
/// screen, Windowed is a normal resizable window at the bounds the cashier last left it.
/// </summary>
public static class MainWindowLayout
{
    private const string BoundsFile = "window-bounds.json";
    private static Rect _lastSaved = Rect.Empty;

    public static void Apply(Window window, SystemOption options)
    {
        // Normal first: a maximized window ignores the bounds set below.
        window.WindowState = WindowState.Normal;
        if (options.WindowMode == EnumWindowMode.Windowed)
        {
            window.WindowStyle = WindowStyle.SingleBorderWindow;
            window.ResizeMode = ResizeMode.CanResize;
            // Saved bounds that no longer fit the screens (a monitor was removed) fall back to
            // the work area, as App places the window at start.
            var bounds = LoadBounds() is { } saved && VirtualScreen().Contains(saved)
                ? saved
                : new Rect(SystemParameters.WorkArea.Left, SystemParameters.WorkArea.Top,
                    Math.Max(1024, SystemParameters.WorkArea.Width), Math.Max(768, SystemParameters.WorkArea.Height));
            Place(window, bounds);
            return;
        }

        window.WindowStyle = WindowStyle.None;
        window.ResizeMode = ResizeMode.NoResize;
        Place(window, new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight));
    }

    /// <summary>A bordered window of exactly width×height, centred, to preview a small POS screen.</summary>
    public static void ApplyScreenPreview(Window window, int width, int height)
    {
        window.WindowState = WindowState.Normal;
        window.WindowStyle = WindowStyle.SingleBorderWindow;
        window.ResizeMode = ResizeMode.NoResize;
        var area = SystemParameters.WorkArea;
        Place(window, new Rect(
            area.Left + Math.Max(0, (area.Width - width) / 2),
            area.Top + Math.Max(0, (area.Height - height) / 2),
            width, height));
    }

    /// <summary>
    /// Called on every move and resize step, so an unchanged rect is not written again; a failed
    /// write only loses the bounds.
    /// </summary>
    public static void SaveBounds(Rect bounds)
    {
        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0 || bounds == _lastSaved) return;
        try
        {
            AppPaths.EnsureDirectory();
            File.WriteAllText(AppPaths.GetFile(BoundsFile), JsonSerializer.Serialize(
                new WindowBounds(bounds.Left, bounds.Top, bounds.Width, bounds.Height), JsonOptions.Default));
            _lastSaved = bounds;
        }
        catch (Exception ex)
        {
            AppLog.Warn("[Layout] save bounds: " + ex.Message);
        }
    }

    private static Rect? LoadBounds()
    {
        try
        {
            var path = AppPaths.GetFile(BoundsFile);
            if (!File.Exists(path)) return null;
            var b = JsonSerializer.Deserialize<WindowBounds>(File.ReadAllText(path), JsonOptions.Default);
            return b is { Width: > 0, Height: > 0 } ? new Rect(b.Left, b.Top, b.Width, b.Height) : null;
        }
        catch
        {
            return null;
        }
    }

    private static Rect VirtualScreen() => new(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
        SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);

    private static void Place(Window window, Rect bounds)
    {
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = bounds.Left;
        window.Top = bounds.Top;
        window.Width = bounds.Width;
        window.Height = bounds.Height;
    }

    private sealed record WindowBounds(double Left, double Top, double Width, double Height);
}
