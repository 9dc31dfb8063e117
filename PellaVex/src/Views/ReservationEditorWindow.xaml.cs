/*
 * Hosts the reservation editor dialog: ShowNew and ShowEdit build the matching view model, show
 * the window through DialogChrome, and report the model's Changed flag once Show returns.
 */
using System.Windows;
using PellaVex.Helpers;
using PellaVex.Services;
using PellaVex.ViewModels;

namespace PellaVex.Views;

public partial class ReservationEditorWindow : Window
{
    private readonly ReservationEditorViewModel _model;

    public ReservationEditorWindow(ReservationEditorViewModel model)
    {
        InitializeComponent();
        _model = model;
        DataContext = model;
        // The view model decides when to close, and its flag becomes the DialogResult.
        model.RequestClose += accepted =>
        {
            DialogResult = accepted;
            Close();
        };
        // Initialisation starts when the window loads rather than in the constructor, and it is
        // awaited inside the handler.
        Loaded += async (_, _) => await model.InitializeAsync();
    }

    public static bool ShowNew(
        ReservationClient client,
        bool phoneOptional,
        DateTime selectedDay)
    {
        var model = ReservationEditorViewModel.CreateNew(client, phoneOptional, selectedDay);
        var dialog = new ReservationEditorWindow(model);
        DialogChrome.Show(dialog);
        return model.Changed;
    }

    public static bool ShowEdit(
        ReservationClient client,
        bool phoneOptional,
        ReservationRecord row)
    {
        var model = ReservationEditorViewModel.CreateEdit(client, phoneOptional, row);
        var dialog = new ReservationEditorWindow(model);
        DialogChrome.Show(dialog);
        return model.Changed;
    }
}
