/*
 * Builds a number as a string from keypad button captions and shows it as typed. On OK it parses
 * that string into Result and closes with DialogResult true.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace PellaVex.Views;

/// <summary>On-screen number keypad for numeric values.</summary>
public partial class NumberPadWindow : Window
{
    private string _raw = "0";

    public NumberPadWindow(string title)
    {
        InitializeComponent();
        TitleText.Text = title;
        Sync();
    }

    public decimal? Result { get; private set; }

    private void OnKey(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b)
        {
            return;
        }

        var key = b.Content?.ToString() ?? "";
        // A second decimal point is ignored, so the string holds at most one.
        if (key == "." && _raw.Contains('.', StringComparison.Ordinal))
        {
            return;
        }

        // Replaces the lone leading zero: pressing 7 on "0" gives "7", while "00" keeps "0" rather
        // than "000"; "." appends to give "0.".
        if (_raw == "0" && key != ".")
        {
            _raw = key == "00" ? "0" : key;
        }
        else
        {
            _raw += key;
        }

        Sync();
    }

    private void OnBack(object sender, RoutedEventArgs e)
    {
        // Backspace on a single character falls back to "0", so the display is never empty.
        _raw = _raw.Length <= 1 ? "0" : _raw[..^1];
        Sync();
    }

    private void OnClear(object sender, RoutedEventArgs e)
    {
        _raw = "0";
        Sync();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // If parsing fails, the dialog stays open and Result is left unchanged.
        if (decimal.TryParse(_raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var v))
        {
            Result = v;
            DialogResult = true;
            Close();
        }
    }

    private void Sync() => ValueText.Text = _raw;
}
