using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using PellaVex.Services;
using PellaVex.ViewModels;

namespace PellaVex.Views;

/// <summary>
/// Mini-Mart screen: a search box over a hit list. Selecting a hit passes it to the view
/// model's SelectHitCommand.
///
/// Focus model: the search box owns the keyboard. Whenever the view shows, its host window
/// is activated, or a button inside it is clicked, focus returns to the search box.
/// </summary>
public partial class MiniMartView : UserControl
{
    // The hosting window, held for the activation hook.
    private Window? _host;

    public MiniMartView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // A new DataContext may arrive before or after Loaded, so the host is rewired both here
        // and in OnLoaded.
        DataContextChanged += (_, _) => WireHost();

        // Re-focus whenever the view shows.
        IsVisibleChanged += (_, _) => FocusSearchSoon();

        // Any button click inside this view (handled or not) takes keyboard focus away from
        // the search box; bring it straight back.
        AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, _) => FocusSearchSoon()), true);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        WireHost();
        if (_host is not null)
        {
            // Loaded can fire more than once when the view is re-parented; removing first keeps
            // exactly one subscription.
            _host.Activated -= OnHostActivated; // never double-subscribe across re-Loads
            _host.Activated += OnHostActivated;
        }
        FocusSearchSoon();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_host is not null)
        {
            // Unsubscribing on Unload stops the host window from keeping this view alive and
            // calling into it after removal.
            _host.Activated -= OnHostActivated;
        }
    }

    // Switching back to the window from another app returns focus to the search box.
    private void OnHostActivated(object? sender, EventArgs e) => FocusSearchSoon();

    private void WireHost()
    {
        // GetWindow returns null while the view is not yet in a window, so _host may still be null
        // here.
        _host = Window.GetWindow(this);
        if (DataContext is MiniMartViewModel vm)
        {
            vm.HostWindow = _host;
        }
    }

    // ─── Search box keyboard ───────────────────────
    // Up/Down navigate the hit list, Enter selects the highlighted hit; typing flows through
    // to the bound Text normally.
    private void OnSearchPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var count = HitList.Items.Count;
        // With no hits, every key, Enter included, falls through to the text box untouched.
        if (count == 0)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Up:
                // A SelectedIndex of -1 (nothing selected) clamps to 0, so Up with no selection
                // picks the first hit.
                HitList.SelectedIndex = Math.Max(HitList.SelectedIndex - 1, 0);
                HitList.ScrollIntoView(HitList.SelectedItem);
                e.Handled = true;
                break;
            case Key.Down:
                // From -1, Down picks index 0; at the last hit it stays there instead of wrapping.
                HitList.SelectedIndex = Math.Min(HitList.SelectedIndex + 1, count - 1);
                HitList.ScrollIntoView(HitList.SelectedItem);
                e.Handled = true;
                break;
            case Key.Enter:
                if (HitList.SelectedItem is MiniMartHit hit)
                {
                    AddHit(hit);
                    e.Handled = true;
                }
                break;
        }
    }

    // Whole-row click on the hit list.
    private void OnHitClicked(object sender, MouseButtonEventArgs e)
    {
        // OriginalSource may be a nested text or border element, so the enclosing ListBoxItem is
        // looked up to find the hit.
        if (ItemsControl.ContainerFromElement(HitList, (DependencyObject)e.OriginalSource) is ListBoxItem
            {
                DataContext: MiniMartHit hit
            })
        {
            AddHit(hit);
            e.Handled = true;
        }
    }

    private void AddHit(MiniMartHit hit)
    {
        // The CanExecute check keeps a disabled command from running on Enter or click.
        if (DataContext is MiniMartViewModel vm && vm.SelectHitCommand.CanExecute(hit))
        {
            vm.SelectHitCommand.Execute(hit);
        }

        // Bring focus back so the cashier can type the next query without clicking the box.
        FocusSearchSoon();
    }

    // ─── Focus model: the box owns the keyboard ─────────────
    // Deferred at Input priority so it never fights a same-frame click. Skipped while the
    // view is hidden, the box already has focus, or the known host window is not active.
    private void FocusSearchSoon() => Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
    {
        if (!IsVisible || SearchBox.IsKeyboardFocused)
        {
            return;
        }

        // An unknown host window does not block focus.
        if (_host is not null && !_host.IsActive)
        {
            return;
        }

        SearchBox.Focus();
        // Both calls are made so the box gets logical focus within its focus scope and real
        // keyboard focus.
        Keyboard.Focus(SearchBox);
    });
}
