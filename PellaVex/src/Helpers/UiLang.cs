/*
 * Holds one process-wide UI language, read from the saved setting when Current is first created,
 * and raises PropertyChanged for Lang only when Set receives a different value.
 */
using System.ComponentModel;

namespace PellaVex.Helpers;

/// <summary>UI language — UiLang.Current.Lang</summary>
public sealed class UiLang : INotifyPropertyChanged
{
    public static UiLang Current { get; } = new();

    private string _lang;

    private UiLang()
    {
        _lang = UiText.LoadSavedLang();
    }

    public string Lang => _lang;

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Set(string lang)
    {
        if (_lang == lang) return;
        _lang = lang;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Lang)));
    }
}
