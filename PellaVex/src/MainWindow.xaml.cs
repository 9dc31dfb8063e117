/*
 * Keeps the main window's position and size in step with the layout options. While the window is
 * bordered and in the normal state, each user move or resize saves its bounds. Changes made by the
 * layout code itself are not saved, because the _applyingLayout flag suppresses saving while they
 * run. Screen preview switches the window to a fixed test size and back. In borderless mode,
 * closing needs an explicit AllowClose, which the Escape key gives.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using PellaVex.Services;
using PellaVex.ViewModels;

namespace PellaVex;

public partial class MainWindow
{
    private bool _allowClose;
    /// <summary>
    /// Set only around MainWindowLayout calls, so the Location and Size events those calls raise
    /// are not saved as user bounds.
    /// </summary>
    private bool _applyingLayout;
    private bool _screenPreview;
    private int _previewWidth;
    private int _previewHeight;

    public MainWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        // Both fire for moves and resizes; PersistWindowedBounds decides whether to save.
        LocationChanged += (_, _) => PersistWindowedBounds();
        SizeChanged += (_, _) => PersistWindowedBounds();
        PreviewKeyDown += OnPreviewKeyDown;
        Closing += OnClosing;
        Activated += (_, _) => (DataContext as ShellViewModel)?.OnWindowActivated();
    }

    public void AllowClose()
    {
        _allowClose = true;
    }

    public bool ScreenPreview => _screenPreview;

    /// <summary>Toggle screen preview mode; second call with the same size returns to normal.</summary>
    public bool ToggleScreenPreview(int width, int height)
    {
        // Example: with an 800×600 preview on, calling with 800×600 turns preview off, but calling
        // with 1024×768 switches to the new size and stays on.
        var sameSize = _screenPreview && _previewWidth == width && _previewHeight == height;
        _screenPreview = !sameSize;
        _applyingLayout = true;
        try
        {
            if (_screenPreview)
            {
                _previewWidth = width;
                _previewHeight = height;
                MainWindowLayout.ApplyScreenPreview(this, width, height);
            }
            else
            {
                _previewWidth = 0;
                _previewHeight = 0;
                // Leaving preview reloads the saved options from a new SystemOptionService rather
                // than keeping a cached copy.
                MainWindowLayout.Apply(this, new SystemOptionService().Load());
            }
        }
        finally
        {
            _applyingLayout = false;
        }
        return _screenPreview;
    }

    public void ApplyWindowMode(Models.SystemOption options)
    {
        var wasPreview = _screenPreview;
        _screenPreview = false;
        _previewWidth = 0;
        _previewHeight = 0;
        _applyingLayout = true;
        try
        {
            // Only a bordered, normal-state window has windowed bounds worth keeping; a screen
            // preview's size is not the user's.
            if (!wasPreview && WindowStyle != WindowStyle.None && WindowState == WindowState.Normal)
                MainWindowLayout.SaveBounds(new Rect(Left, Top, Width, Height));
            // Leaves screen preview first, so choosing a window mode always ends any preview.
            MainWindowLayout.Apply(this, options);
        }
        finally
        {
            _applyingLayout = false;
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var options = new SystemOptionService().Load();
        ApplyWindowMode(options);
        Activate();
    }

    private void PersistWindowedBounds()
    {
        if (_applyingLayout || WindowStyle == WindowStyle.None || WindowState != WindowState.Normal)
            return;
        // Uses ActualWidth/ActualHeight, the rendered size, whereas ApplyWindowMode saves the
        // requested Width/Height.
        MainWindowLayout.SaveBounds(new Rect(Left, Top, ActualWidth, ActualHeight));
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Block Alt+F4 in borderless presentation.
        if (e.Key == Key.System && e.SystemKey == Key.F4)
        {
            // Alt+F4 is blocked only when borderless; a bordered window closes through the normal
            // path.
            if (WindowStyle == WindowStyle.None)
                e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            // Escape closes in every mode, setting the flag first so OnClosing does not cancel the
            // borderless close.
            AllowClose();
            Close();
        }
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (!_allowClose && WindowStyle == WindowStyle.None)
        {
            e.Cancel = true;
            return;
        }

        PersistWindowedBounds();
        // Also called from the app's Exit handler, so the customer display is closed on either
        // path.
        CustomerDisplayController.Shutdown();
    }
}
