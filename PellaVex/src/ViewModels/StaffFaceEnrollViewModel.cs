/*
 * Captures front, left and right face photos for one staff member and uploads them together. The
 * constructor starts LoadSavedAsync without awaiting it; that method fetches stored images as
 * base64 and shows them for angles not yet captured. New JPEG bytes are kept apart from the
 * displayed images, so a shown picture is either stored ("Registered") or newly captured ("New").
 * Only three new captures enable Save. Retake drops the captures and returns to the stored images,
 * and SaveAsync posts a multipart form to "/Staff/enroll", shows a short success message and then
 * closes with true.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PellaVex.Helpers;
using PellaVex.Models;
using PellaVex.Services;
using PellaVex.Views;

namespace PellaVex.ViewModels;

public sealed class StaffFaceEnrollViewModel : ViewModelBase
{
    private readonly RestApiService _api;
    private readonly string _token;
    private readonly int _personId;

    /// <summary>
    /// Raw bytes of this session's captures. Null means not captured yet, even when a stored image
    /// is displayed.
    /// </summary>
    private byte[] _front;
    private byte[] _left;
    private byte[] _right;

    private ImageSource _frontImage;
    private ImageSource _leftImage;
    private ImageSource _rightImage;
    /// <summary>
    /// Stored images from the server, kept so Retake can put them back.
    /// </summary>
    private ImageSource _savedFront;
    private ImageSource _savedLeft;
    private ImageSource _savedRight;

    private bool _saving;
    private string _error = "";
    private string _success = "";

    public StaffFaceEnrollViewModel(RestApiService api, string token, PosStaff staff)
    {
        _api = api;
        _token = token;
        _personId = staff.PersonId;
        // Falls back to "#" plus the person id when the first name is blank.
        StaffName = string.IsNullOrWhiteSpace(staff.FirstName) ? $"#{staff.PersonId}" : staff.FirstName;

        CaptureFrontCommand = new RelayCommand(() => Capture("front"));
        CaptureLeftCommand = new RelayCommand(() => Capture("left"));
        CaptureRightCommand = new RelayCommand(() => Capture("right"));
        RetakeCommand = new RelayCommand(ResetShots);
        SaveCommand = new RelayCommand(() => SaveAsync(), CanSave);
        CloseCommand = new RelayCommand(() => RequestClose?.Invoke(false));
        // Not awaited; LoadSavedAsync catches and logs its own errors. It can finish after the
        // user has captured, which is why it fills only angles without a capture.
        LoadSavedAsync();
    }

    /// <summary>Host closes the dialog. The bool mirrors WPF's DialogResult:
    /// true = saved, false = cancelled.</summary>
    public event Action<bool> RequestClose;

    public string StaffName { get; }
    public string Description => "Please capture three angles: front, left, and right.";

    public ImageSource FrontImage
    {
        get => _frontImage;
        // Each image setter refreshes its Has flag and re-evaluates Save. Tags are raised
        // separately, because they also depend on the byte fields.
        private set { if (SetProperty(ref _frontImage, value)) { RaisePropertyChanged(nameof(HasFront)); SaveCommand.RaiseCanExecuteChanged(); } }
    }

    public ImageSource LeftImage
    {
        get => _leftImage;
        private set { if (SetProperty(ref _leftImage, value)) { RaisePropertyChanged(nameof(HasLeft)); SaveCommand.RaiseCanExecuteChanged(); } }
    }

    public ImageSource RightImage
    {
        get => _rightImage;
        private set { if (SetProperty(ref _rightImage, value)) { RaisePropertyChanged(nameof(HasRight)); SaveCommand.RaiseCanExecuteChanged(); } }
    }

    public bool HasFront => FrontImage != null;
    public bool HasLeft => LeftImage != null;
    public bool HasRight => RightImage != null;
    public string FrontTag => ShotTag(_front, HasFront);
    public string LeftTag => ShotTag(_left, HasLeft);
    public string RightTag => ShotTag(_right, HasRight);

    public string Error
    {
        get => _error;
        private set => SetProperty(ref _error, value);
    }

    public string Success
    {
        get => _success;
        private set => SetProperty(ref _success, value);
    }

    public string SaveLabel => _saving ? "Saving..." : "Save";

    public RelayCommand CaptureFrontCommand { get; }
    public RelayCommand CaptureLeftCommand { get; }
    public RelayCommand CaptureRightCommand { get; }
    public RelayCommand RetakeCommand { get; }
    public RelayCommand SaveCommand { get; }
    public RelayCommand CloseCommand { get; }

    /// <summary>All three angles captured and a real person id - the only
    /// way Save is enabled.</summary>
    public static bool IsReadyToSave(byte[] front, byte[] left, byte[] right, int personId) =>
        front != null && front.Length > 0
        && left != null && left.Length > 0
        && right != null && right.Length > 0
        && personId > 0;

    /// <summary>
    /// Displayed stored images do not count. Save needs three non-empty new captures, a person id
    /// above zero, and no save in progress.
    /// </summary>
    private bool CanSave() => !_saving && IsReadyToSave(_front, _left, _right, _personId);

    private void ResetShots()
    {
        _front = null;
        _left = null;
        _right = null;
        // Restores the stored images, or null if none have loaded. With the bytes cleared, Save
        // disables.
        FrontImage = _savedFront;
        LeftImage = _savedLeft;
        RightImage = _savedRight;
        RaiseTags();
        Error = "";
        Success = "";
    }

    private async System.Threading.Tasks.Task LoadSavedAsync()
    {
        try
        {
            var response = await _api.GetAsync($"/Staff/face?person_id={_personId}", _token).ConfigureAwait(true);
            // A failed or non-object response leaves the current images as they are.
            if (!response.Status || response.Response.ValueKind != JsonValueKind.Object) return;
            _savedFront = SavedImage(response.Response, "front");
            _savedLeft = SavedImage(response.Response, "left");
            _savedRight = SavedImage(response.Response, "right");
            if (_front == null) FrontImage = _savedFront;
            if (_left == null) LeftImage = _savedLeft;
            if (_right == null) RightImage = _savedRight;
            RaiseTags();
        }
        catch (Exception ex) { AppLog.Error("[Staff] load face: " + ex.Message); }
    }

    private static ImageSource SavedImage(JsonElement row, string name)
    {
        // A missing, non-string or empty property means no image. Bad base64 or an undecodable
        // image is logged and also yields null.
        if (!row.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.String) return null;
        var b64 = p.GetString();
        if (string.IsNullOrEmpty(b64)) return null;
        try { return ToImage(Convert.FromBase64String(b64)); }
        catch (Exception ex) { AppLog.Error($"[Staff] saved face {name}: {ex.Message}"); return null; }
    }

    private static string ShotTag(byte[] captured, bool hasImage)
    {
        // A new capture gives "New"; a shown image with no capture gives "Registered"; nothing
        // shown gives "".
        if (captured != null) return "New";
        if (!hasImage) return "";
        return "Registered";
    }

    private void RaiseTags()
    {
        RaisePropertyChanged(nameof(FrontTag));
        RaisePropertyChanged(nameof(LeftTag));
        RaisePropertyChanged(nameof(RightTag));
    }

    private void Capture(string which)
    {
        // Any value other than "left" or "right" is treated as the front shot.
        var title = which switch
        {
            "left" => "Capture Left",
            "right" => "Capture Right",
            _ => "Capture Front",
        };
        var bytes = StaffCameraWindow.Ask(title, false);
        // A null result leaves shots and messages unchanged.
        if (bytes == null) return;
        try
        {
            // Decoded before storing, so bytes that cannot become an image are never kept; the
            // error is shown instead.
            var img = ToImage(bytes);
            if (which == "left") { _left = bytes; LeftImage = img; }
            else if (which == "right") { _right = bytes; RightImage = img; }
            else { _front = bytes; FrontImage = img; }
            RaiseTags();
            Error = "";
            Success = "";
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            AppLog.Error("[Staff] capture: " + ex.Message);
        }
    }

    private async System.Threading.Tasks.Task SaveAsync()
    {
        // Repeats the command guard for direct calls. The null checks restate what CanSave already
        // requires.
        if (!CanSave() || _front == null || _left == null || _right == null) return;
        _saving = true;
        SaveCommand.RaiseCanExecuteChanged();
        RaisePropertyChanged(nameof(SaveLabel));
        Error = "";
        Success = "";
        try
        {
            // Sends person_id as invariant text, three JPEG parts, and fixed model_ver and
            // device_id values. Disposing the multipart content also disposes its parts and
            // streams.
            using var content = new MultipartFormDataContent
            {
                { new StringContent(_personId.ToString(System.Globalization.CultureInfo.InvariantCulture)), "person_id" },
                { ImagePart(_front), "image_front", "front.jpg" },
                { ImagePart(_left), "image_left", "left.jpg" },
                { ImagePart(_right), "image_right", "right.jpg" },
                { new StringContent("mfn_v1"), "model_ver" },
                { new StringContent("POS-1"), "device_id" },
            };
            var response = await _api.UploadAsync("/Staff/enroll", content, _token).ConfigureAwait(true);
            if (!response.Status)
            {
                Error = string.IsNullOrWhiteSpace(response.Error) ? "Failed to save." : response.Error;
                return;
            }
            Success = "Saved successfully.";
            // Waits 600 ms so the success message is visible before the dialog closes.
            await System.Threading.Tasks.Task.Delay(600).ConfigureAwait(true);
            RequestClose?.Invoke(true);
        }
        catch (Exception ex)
        {
            // Any exception is reported as a network error; the details go only to the log.
            Error = "Network error.";
            AppLog.Error("[Staff] enroll: " + ex.Message);
        }
        finally
        {
            // Runs on every path, so the label reverts to "Save" and the command re-enables.
            _saving = false;
            SaveCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged(nameof(SaveLabel));
        }
    }

    private static StreamContent ImagePart(byte[] bytes)
    {
        // The memory stream belongs to the part and is released when the multipart content is
        // disposed.
        var part = new StreamContent(new MemoryStream(bytes));
        part.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
        return part;
    }

    private static ImageSource ToImage(byte[] bytes)
    {
        var image = new BitmapImage();
        using var stream = new MemoryStream(bytes);
        image.BeginInit();
        // OnLoad decodes every pixel during EndInit, so the stream can close when the method ends.
        // EndInit throws on bytes it cannot decode. Freeze makes the image usable across threads.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
