using System.Globalization;
using System.Windows;
using Microsoft.Win32;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Views;

/// <summary>
/// System options. The fields edit a clone, so Cancel leaves the running options untouched; OK
/// copies the clone back and the caller saves. The SST lives on the branch, not in the options,
/// and is saved on its own through the callback (null = saved, else the error text).
/// </summary>
public partial class SystemOptionsWindow : Window
{
    private readonly SystemOption _options;
    private readonly SystemOption _edited;
    private readonly Func<int, string, Task<string?>> _saveSst;

    public SystemOptionsWindow(SystemOption options, double sst, string sstId, Func<int, string, Task<string?>> saveSst, int branchSn)
    {
        InitializeComponent();
        _options = options;
        _edited = SystemOption.CloneOf(options);
        _saveSst = saveSst;
        DataContext = _edited;

        SstBox.Text = ((int)Math.Round(sst)).ToString(CultureInfo.InvariantCulture);
        SstIdBox.Text = sstId;
        FullMode.IsChecked = _edited.WindowMode != EnumWindowMode.Windowed;
        WindowedMode.IsChecked = _edited.WindowMode == EnumWindowMode.Windowed;
        LayoutClassic.IsChecked = _edited.PosScreenLayout != EnumPosScreenLayout.FullScreen;
        LayoutFullScreen.IsChecked = _edited.PosScreenLayout == EnumPosScreenLayout.FullScreen;
        // With no choice saved, the branch default decides which one shows as picked.
        var timeDisplay = TimeColorHelper.GetTableTimeDisplay(_edited, branchSn);
        TimeDisplayTime.IsChecked = timeDisplay == TimeColorHelper.DisplayTime;
        TimeDisplayElapsed.IsChecked = timeDisplay == TimeColorHelper.DisplayElapsed;
        BookingQrBox.IsChecked = _edited.BookingQrPrint == 1;
        BookingDeliveryQrBox.IsChecked = _edited.BookingDeliveryQrPrint == 1;
    }

    private async void OnSaveSst(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(SstBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var sst))
        {
            SstStatus.Text = "SST must be a whole number";
            return;
        }
        SaveSstButton.IsEnabled = false;
        SstStatus.Text = "Saving...";
        try
        {
            SstStatus.Text = await _saveSst(sst, SstIdBox.Text.Trim()) ?? "Saved";
        }
        catch (Exception ex)
        {
            // An async void handler must not let an exception out: it would end the app.
            SstStatus.Text = ex.Message;
        }
        finally
        {
            SaveSstButton.IsEnabled = true;
        }
    }

    private void OnPickLogo(object sender, RoutedEventArgs e)
    {
        if (PickImage() is not { } path) return;
        _edited.LogoImagePath = path;
        LogoPathBox.Text = path;
    }

    /// <summary>The image is also kept inline as a data URL, so it survives the file moving.</summary>
    private void OnPickPaymentQr(object sender, RoutedEventArgs e)
    {
        if (PickImage() is not { } path) return;
        var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        var mime = ext is "jpg" or "jpeg" ? "jpeg" : ext;
        _edited.PaymentQrImagePath = path;
        _edited.PaymentQrImageDataUrl = $"data:image/{mime};base64,{Convert.ToBase64String(File.ReadAllBytes(path))}";
        PaymentQrPathBox.Text = path;
    }

    private void OnPickCustomerImage(object sender, RoutedEventArgs e)
    {
        if (PickImage() is not { } path) return;
        _edited.CustomerDisplayImagePath = path;
        CustomerImageBox.Text = path;
    }

    private static string? PickImage()
    {
        var dialog = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif" };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        _edited.WindowMode = WindowedMode.IsChecked == true ? EnumWindowMode.Windowed : EnumWindowMode.Full;
        _edited.PosScreenLayout = LayoutFullScreen.IsChecked == true ? EnumPosScreenLayout.FullScreen : EnumPosScreenLayout.Classic;
        _edited.TableTimeDisplay = TimeDisplayElapsed.IsChecked == true ? TimeColorHelper.DisplayElapsed : TimeColorHelper.DisplayTime;
        _edited.BookingQrPrint = BookingQrBox.IsChecked == true ? 1 : 0;
        _edited.BookingDeliveryQrPrint = BookingDeliveryQrBox.IsChecked == true ? 1 : 0;
        _options.CopyFrom(_edited);
        DialogResult = true;
        Close();
    }
}
