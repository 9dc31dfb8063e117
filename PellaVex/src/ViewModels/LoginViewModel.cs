/*
 * Runs staff sign-in as a chain of steps: authenticate, download menu resources, initialize the
 * local database with them, then give the branch and resource to the navigator to open the main
 * POS. Each step shows progress in StatusMessage, and any failure stops the chain with
 * ErrorMessage set. IsBusy gates LoginCommand, so a second login cannot start while one is
 * running.
 */
using PellaVex.Helpers;
using PellaVex.Services;

namespace PellaVex.ViewModels;

/// <summary>
/// Staff login with User ID and password, then menus and the local database
/// are loaded before the main POS opens.
/// </summary>
public sealed class LoginViewModel : ViewModelBase
{
    private readonly AuthService _auth;
    private readonly MenuResourceService _menuResource;
    private readonly IAppNavigator _navigator;
    private readonly PosLocalBootstrap _bootstrap;
    private bool _isBusy;
    private string _userId = "";
    private string _password = "";
    private string _errorMessage = "";
    private string _statusMessage = "";

    public LoginViewModel(
        AuthService auth,
        MenuResourceService menuResource,
        IAppNavigator navigator,
        PosLocalBootstrap bootstrap)
    {
        _auth = auth;
        _menuResource = menuResource;
        _navigator = navigator;
        _bootstrap = bootstrap;
        // LoginCommand is disabled while IsBusy is true; setting IsBusy or UserId raises
        // RaiseCanExecuteChanged so the button state refreshes.
        LoginCommand = new RelayCommand(LoginAsync, () => !IsBusy);
    }

    public RelayCommand LoginCommand { get; }

    public string VersionLabel => "v" + AppVersion.Current;

    public string UserId
    {
        get => _userId;
        set
        {
            if (SetProperty(ref _userId, value)) LoginCommand.RaiseCanExecuteChanged();
        }
    }

    public string Password
    {
        get => _password;
        set => SetProperty(ref _password, value);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            if (SetProperty(ref _isBusy, value)) LoginCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>Shows a notice on the login screen.</summary>
    public void SetNotice(string? message)
    {
        // A null message clears the notice, and the progress text is cleared so a stale status
        // does not show beside the notice.
        ErrorMessage = message ?? "";
        StatusMessage = "";
    }

    private async Task LoginAsync()
    {
        // Clears the previous attempt's error so only this attempt's message is shown.
        ErrorMessage = "";
        if (string.IsNullOrWhiteSpace(UserId))
        {
            ErrorMessage = "User ID is required.";
            return;
        }
        // The length check uses the password exactly as typed; only UserId is trimmed before
        // sending.
        if (string.IsNullOrWhiteSpace(Password) || Password.Length < 4)
        {
            ErrorMessage = "Password must be at least 4 characters.";
            return;
        }

        IsBusy = true;
        StatusMessage = "Signing in...";
        try
        {
            // ConfigureAwait(true) resumes on the calling context, so the property setters and
            // navigation after each await run there.
            var login = await _auth.LoginAsync(UserId.Trim(), Password).ConfigureAwait(true);
            // A successful result without a branch also counts as failure, since the branch is
            // passed on to ShowMainPos.
            if (!login.Success || login.Branch == null)
            {
                ErrorMessage = login.Error ?? "Login failed";
                StatusMessage = "";
                return;
            }

            StatusMessage = "Loading menus...";
            var resource = await _menuResource.LoadAsync().ConfigureAwait(true);
            if (!resource.Success)
            {
                ErrorMessage = resource.Error ?? "Menu download failed";
                StatusMessage = "";
                return;
            }

            StatusMessage = "Preparing local database...";
            // No result is checked here; a failing bootstrap surfaces only as an exception caught
            // below.
            await _bootstrap.InitializeAsync(resource.Resource).ConfigureAwait(true);
            StatusMessage = "";
            _navigator.ShowMainPos(login.Branch, resource.Resource);
        }
        catch (Exception ex)
        {
            AppLog.Error("Login flow failed: " + ex.Message);
            ErrorMessage = ex.Message;
            StatusMessage = "";
        }
        finally
        {
            // Runs on every path, including the early returns and exceptions, so LoginCommand is
            // enabled again.
            IsBusy = false;
        }
    }
}
