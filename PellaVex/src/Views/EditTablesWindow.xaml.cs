using System.Globalization;
using System.Windows;
using PellaVex.Services;

namespace PellaVex.Views;

/// <summary>
/// Asks for the new table number range. Rebuilding the tables drops the old ones, so it takes the
/// POS password, as the cash drawer does.
/// </summary>
public partial class EditTablesWindow : Window
{
    private readonly string _pospw;

    public EditTablesWindow(int startNo, int endNo, string pospw)
    {
        InitializeComponent();
        _pospw = pospw;
        StartNo = startNo;
        EndNo = endNo;
        StartBox.Text = startNo.ToString(CultureInfo.InvariantCulture);
        EndBox.Text = endNo.ToString(CultureInfo.InvariantCulture);
        Loaded += (_, _) => StartBox.Focus();
    }

    public int StartNo { get; private set; }
    public int EndNo { get; private set; }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>The window stays open on an unreadable number or a wrong password, with the reason shown.</summary>
    private void OnOk(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(StartBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var start)
            || !int.TryParse(EndBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var end))
        {
            MessageText.Text = "Enter the first and last table numbers.";
            return;
        }

        if (!PosPassword.Matches(PasswordInput.Password, _pospw))
        {
            MessageText.Text = "Invalid Password";
            return;
        }

        StartNo = start;
        EndNo = end;
        DialogResult = true;
        Close();
    }
}
