/*
 * Models one main-screen tab as an id, a translation key and a selected flag. The constructor
 * translates the key into Title, and ApplyLanguage translates it again after a language change.
 * Setting IsSelected also raises change notices for Background and Foreground so bound views
 * recolour the tab.
 */
using System.Windows.Media;
using PellaVex.Helpers;

namespace PellaVex.ViewModels;

public sealed class MainTabItemViewModel : ViewModelBase
{
    private bool _isSelected;
    private string _title;

    public MainTabItemViewModel(int tabId, string titleKey)
    {
        TabId = tabId;
        TitleKey = titleKey;
        _title = UiText.Tr(titleKey);
    }

    public int TabId { get; }

    public string TitleKey { get; }

    public string Title
    {
        get => _title;
        private set => SetProperty(ref _title, value);
    }

    public void ApplyLanguage()
    {
        Title = UiText.Tr(TitleKey);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Background and Foreground are computed properties, so their notices are raised by
            // hand, and only when the selection really changes.
            if (SetProperty(ref _isSelected, value))
            {
                RaisePropertyChanged(nameof(Background));
                RaisePropertyChanged(nameof(Foreground));
            }
        }
    }

    public Brush Background =>
        IsSelected
            ? (SolidColorBrush)new BrushConverter().ConvertFrom("#2B6CB0")!
            : Brushes.Transparent;

    public Brush Foreground => IsSelected
        ? Brushes.White
        : (SolidColorBrush)new BrushConverter().ConvertFrom("#334155")!;
}
