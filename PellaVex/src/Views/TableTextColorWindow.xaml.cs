/*
 * Modal picker for a table's text colour: the swatch list is built from TableTextColors.Choices
 * with the normalized current colour preselected. Clicking a swatch makes it the only selected one
 * and recolours the preview text; OK stores the selected hex in Result, which stays empty when no
 * swatch is selected.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PellaVex.Helpers;

namespace PellaVex.Views;

/// <summary>Icon-only hall text color picker.</summary>
public partial class TableTextColorWindow : Window
{
    private readonly List<ColorChoice> _choices;

    public string Result { get; private set; } = "";

    public TableTextColorWindow(string displayName, string current)
    {
        InitializeComponent();
        var title = UiText.Tr("COMMON.text-color");
        Title = title;
        TitleText.Text = title;
        // A blank display name previews as "T" so the colour always has text to show on.
        PreviewText.Text = string.IsNullOrWhiteSpace(displayName) ? "T" : displayName;
        // Normalizing first lets the plain string comparison below match one of the Choices
        // entries.
        var selected = TableTextColors.Normalize(current);
        _choices = TableTextColors.Choices
            .Select(hex => new ColorChoice(hex, hex == selected))
            .ToList();
        Swatches.ItemsSource = _choices;
        ApplyPreview();
    }

    private void OnPick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ColorChoice choice }) return;
        // Single selection: every other choice is cleared.
        foreach (var item in _choices) item.Selected = ReferenceEquals(item, choice);
        ApplyPreview();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        Result = _choices.FirstOrDefault(choice => choice.Selected)?.Hex ?? "";
        DialogResult = true;
        Close();
    }

    private void ApplyPreview()
    {
        // With nothing selected, the preview uses the brush TableTextColors gives for an empty
        // hex.
        var hex = _choices.FirstOrDefault(choice => choice.Selected)?.Hex ?? "";
        PreviewText.Foreground = TableTextColors.Brush(hex);
    }

    private sealed class ColorChoice(string hex, bool selected) : INotifyPropertyChanged
    {
        private bool _selected = selected;
        public string Hex { get; } = hex;
        public Brush Fill { get; } = TableTextColors.Brush(hex);

        public bool Selected
        {
            get => _selected;
            set
            {
                if (_selected == value) return;
                _selected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
