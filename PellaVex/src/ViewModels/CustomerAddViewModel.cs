using PellaVex.Helpers;
using PellaVex.Services;

namespace PellaVex.ViewModels;

/// <summary>
/// Registers a new member customer on the server. The main screen reads customers from
/// GET /Customers, so a registered customer can be found there once customers are reloaded.
/// </summary>
public sealed class CustomerAddViewModel : ViewModelBase
{
    public const string AddPath = "/Customers/add";

    private readonly RestApiService _api;
    private readonly string _token;
    private string _firstName = "";
    private string _phoneNumber = "";
    private string _barcode = "";
    private string _status = "";
    private bool _saving;

    public CustomerAddViewModel(RestApiService api, string token)
    {
        _api = api;
        _token = token;
        // The lambda discards the task; SaveAsync catches its own errors.
        SaveCommand = new RelayCommand(() => SaveAsync(), () => !_saving);
        CancelCommand = new RelayCommand(() => RequestClose?.Invoke(false));
    }

    /// <summary>Host closes the dialog: true = registered, false = cancelled.</summary>
    public event Action<bool>? RequestClose;

    public string FirstName { get => _firstName; set => SetProperty(ref _firstName, value); }
    public string PhoneNumber { get => _phoneNumber; set => SetProperty(ref _phoneNumber, value); }
    /// <summary>The member card's barcode; may stay blank.</summary>
    public string Barcode { get => _barcode; set => SetProperty(ref _barcode, value); }
    public string Status { get => _status; private set => SetProperty(ref _status, value); }

    public RelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }

    /// <summary>Returns true once the server has registered the customer.</summary>
    public async Task<bool> SaveAsync()
    {
        // A member is looked up by name, phone or barcode, so the name and phone are required.
        if (string.IsNullOrWhiteSpace(FirstName) || string.IsNullOrWhiteSpace(PhoneNumber))
        {
            Status = "Enter the name and phone number.";
            return false;
        }

        if (_saving) return false;
        _saving = true;
        SaveCommand.RaiseCanExecuteChanged();
        Status = "Saving...";
        try
        {
            var response = await _api.PostFormAsync(AddPath,
            [
                new("p_first_name", FirstName.Trim()),
                new("p_phone_number", PhoneNumber.Trim()),
                new("p_barcode", Barcode.Trim()),
            ], _token).ConfigureAwait(true);
            if (!response.Status)
            {
                Status = string.IsNullOrWhiteSpace(response.Error) ? "Save failed" : response.Error;
                return false;
            }

            Status = "";
            RequestClose?.Invoke(true);
            return true;
        }
        catch (Exception ex)
        {
            Status = "Save failed";
            AppLog.Error("[Customer] add: " + ex.Message);
            return false;
        }
        finally
        {
            _saving = false;
            SaveCommand.RaiseCanExecuteChanged();
        }
    }
}
