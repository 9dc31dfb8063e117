/*
 * A WPF dialog that opens a video capture device through the Windows media APIs, streams its
 * frames into a preview bitmap, and returns a JPEG of the latest frame when the user presses Take.
 * It also returns bytes when the user picks an image file, or, in auto mode, when a large enough
 * face has been held in view. OnLoaded runs StartAsync, which picks a device, initializes
 * MediaCapture, chooses a color source and format, and starts a frame reader whose OnFrame handler
 * runs off the UI thread. OnFrame copies each frame and posts it to the dispatcher for ApplyFrame,
 * while QueueFaceDetect throttles detection onto a background task whose result OnFaceResult turns
 * into hints or a TakePhoto call. The flags _busy, _detecting and _closed, changed with
 * Interlocked and Volatile, keep at most one frame and one detection in flight and stop all work
 * once StopAsync has run on close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PellaVex.Helpers;
using PellaVex.Services;
using Microsoft.Win32;
using Windows.Devices.Enumeration;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.FaceAnalysis;
using Windows.Media.MediaProperties;

namespace PellaVex.Views;

/// <summary>Turns the camera on, shows a live picture, and takes a photo on demand
/// or, with auto capture, once a face is held close enough.</summary>
public partial class StaffCameraWindow : Window
{
    /// <summary>
    /// A close face must stay seen this long, with gaps up to FaceLostGrace allowed, before
    /// OnFaceResult triggers TakePhoto.
    /// </summary>
    static readonly TimeSpan FaceHoldTime = TimeSpan.FromMilliseconds(900);
    /// <summary>
    /// Frames arriving sooner than this after the last detection skip detection entirely.
    /// </summary>
    static readonly TimeSpan DetectInterval = TimeSpan.FromMilliseconds(150);
    /// <summary>
    /// After the last close sighting, misses within this time keep the hold running.
    /// </summary>
    static readonly TimeSpan FaceLostGrace = TimeSpan.FromMilliseconds(500);

    MediaCapture? _capture;
    MediaFrameReader? _reader;
    WriteableBitmap? _preview;
    /// <summary>
    /// The last BGRA frame shown, width*height*4 bytes, paired with _width and _height; it is only
    /// set on the UI thread by ApplyFrame and is what TakePhoto encodes.
    /// </summary>
    byte[]? _latest;
    int _width;
    int _height;
    /// <summary>
    /// 1 while a frame is being copied or waiting on the dispatcher; frames arriving meanwhile are
    /// dropped.
    /// </summary>
    int _busy;
    /// <summary>
    /// Set once to 1 by StopAsync; every callback checks it so nothing touches the UI or camera
    /// after close.
    /// </summary>
    int _closed;
    /// <summary>
    /// For a 640-pixel-wide gray frame, a face box must be at least 115.2 pixels wide to count as
    /// close.
    /// </summary>
    const double MinFaceWidthRatio = 0.18;

    readonly bool _autoCapture;
    FaceDetector? _detector;
    /// <summary>
    /// 1 while a background detection task owns a gray bitmap.
    /// </summary>
    int _detecting;
    DateTime _lastDetect = DateTime.MinValue;
    /// <summary>
    /// Start of the current hold, or null when no hold is running.
    /// </summary>
    DateTime? _faceSince;
    DateTime _faceLastSeen = DateTime.MinValue;

    StaffCameraWindow(string title, bool autoCapture)
    {
        InitializeComponent();
        TitleText.Text = title;
        Title = title;
        _autoCapture = autoCapture;
    }

    /// <summary>The taken photo as JPEG, or null if the window was cancelled.</summary>
    public byte[]? Jpeg { get; private set; }

    /// <summary>Turn the camera on, show it, and return what was taken.</summary>
    public static byte[]? Ask(string title, bool autoCapture = false)
    {
        var window = new StaffCameraWindow(title, autoCapture);
        // Any result other than true counts as cancel.
        if (DialogChrome.Show(window) != true) return null;
        var jpeg = window.Jpeg;
        // An empty array is reported the same as no photo.
        return jpeg is null || jpeg.Length == 0 ? null : window.Jpeg;
    }

    async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            await StartAsync();
        }
        catch (Exception ex)
        {
            AppLog.Warn($"[Camera] start: {ex.Message}");
            ShowStartFailed(ex);
        }
    }

    /// <summary>
    /// Stop runs fire-and-forget; its first step sets _closed, so pending frame and face callbacks
    /// bail out.
    /// </summary>
    void OnClosed(object sender, EventArgs e) => _ = StopAsync();

    async Task StartAsync()
    {
        var all = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture).AsTask().ConfigureAwait(true);

        var devices = new List<StaffCamera.Device>(all.Count);
        // A front-panel flag is recorded for each device so StaffCamera.PreferId can choose among
        // them; a null id means no device was usable.
        foreach (var d in all)
            devices.Add(new StaffCamera.Device(d.Id, d.EnclosureLocation?.Panel == Panel.Front));

        var id = StaffCamera.PreferId(devices);
        if (id is null)
        {
            StatusText.Text = "No camera found.";
            ErrorText.Text = "Connect a camera, or choose a photo.";
            return;
        }

        var capture = new MediaCapture();
        await capture.InitializeAsync(new MediaCaptureInitializationSettings
        {
            VideoDeviceId = id,
            StreamingCaptureMode = StreamingCaptureMode.Video,
            MemoryPreference = MediaCaptureMemoryPreference.Cpu,
        }).AsTask().ConfigureAwait(true);

        // The window may have closed while InitializeAsync ran, and StopAsync would then have
        // found no capture to dispose, so it is disposed here.
        if (Volatile.Read(ref _closed) == 1)
        {
            capture.Dispose();
            return;
        }

        // From here on StopAsync owns disposal of the capture.
        _capture = capture;

        var source = ColorSource(capture);
        if (source is null)
        {
            StatusText.Text = "No camera found.";
            ErrorText.Text = "This camera has no preview.";
            return;
        }

        // The widest format there is, up to 1280 pixels across.
        var format = PreferFormat(source);
        if (format is not null)
            await source.SetFormatAsync(format).AsTask().ConfigureAwait(true);

        var reader = await capture
            .CreateFrameReaderAsync(source, MediaEncodingSubtypes.Bgra8)
            .AsTask().ConfigureAwait(true);
        _reader = reader;
        // The handler is attached before StartAsync so the first frames are not missed; StopAsync
        // detaches it.
        reader.FrameArrived += OnFrame;
        var startStatus = await reader.StartAsync().AsTask().ConfigureAwait(true);

        if (startStatus != MediaFrameReaderStartStatus.Success)
        {
            StatusText.Text = "Camera did not start.";
            ErrorText.Text = startStatus.ToString();
            return;
        }

        // The detector is only created in auto mode; if it cannot be made, the window stays in
        // manual capture.
        if (_autoCapture)
            await StartFaceDetectorAsync().ConfigureAwait(true);
    }

    async Task StartFaceDetectorAsync()
    {
        try
        {
            // Gray8 is checked because QueueFaceDetect hands the detector Gray8 copies.
            if (!FaceDetector.IsSupported || !FaceDetector.IsBitmapPixelFormatSupported(BitmapPixelFormat.Gray8))
            {
                AppLog.Warn("[Camera] face detector not supported, manual capture only");
                return;
            }

            _detector = await FaceDetector.CreateAsync().AsTask().ConfigureAwait(true);
            ShowHint("Look at the camera");
        }
        catch (Exception ex)
        {
            AppLog.Warn($"[Camera] face detector: {ex.Message}");
        }
    }

    /// <summary>Hands a frame to the background face detector when it is idle.
    /// The worker owns and disposes the gray copy.</summary>
    void QueueFaceDetect(SoftwareBitmap bitmap)
    {
        var detector = _detector;
        // The interval is checked before the compare-exchange, so the flag is only claimed when a
        // detection will really start.
        if (detector is null
            || DateTime.UtcNow - _lastDetect < DetectInterval
            || Interlocked.CompareExchange(ref _detecting, 1, 0) != 0)
            return;

        _lastDetect = DateTime.UtcNow;

        SoftwareBitmap gray;
        try
        {
            gray = SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Gray8);
        }
        catch (Exception ex)
        {
            // A failed conversion must release the flag, or detection would never run again.
            Volatile.Write(ref _detecting, 0);
            AppLog.Warn($"[Camera] face convert: {ex.Message}");
            return;
        }

        // The task owns gray and disposes it in finally, then clears _detecting so a later frame
        // can queue the next run.
        _ = Task.Run(async () =>
        {
            try
            {
                IList<DetectedFace> faces;
                bool closeEnough;
                try
                {
                    faces = await detector.DetectFacesAsync(gray).AsTask().ConfigureAwait(false);
                    var minWidth = gray.PixelWidth * MinFaceWidthRatio;
                    // Any single face wide enough is enough; smaller faces only change the hint to
                    // "Come closer".
                    closeEnough = faces.Any(f => f.FaceBox.Width >= minWidth);
                    OnFaceResult(closeEnough, faces.Count > 0);
                }
                catch (Exception ex)
                {
                    AppLog.Warn($"[Camera] face detect: {ex.Message}");
                    return;
                }
            }
            finally
            {
                gray.Dispose();
                Volatile.Write(ref _detecting, 0);
            }
        });
    }

    /// <summary>
    /// Runs on the thread pool, so all UI work is posted to the dispatcher.
    /// </summary>
    void OnFaceResult(bool closeEnough, bool anyFace)
    {
        var now = DateTime.UtcNow;

        if (!closeEnough)
        {
            // A short miss within the grace time keeps the hold going.
            if (_faceSince is not null && now - _faceLastSeen < FaceLostGrace)
                return;

            _faceSince = null;
            Dispatcher.BeginInvoke(() =>
                ShowHint(anyFace ? "Come closer" : "Look at the camera"));
            return;
        }

        _faceLastSeen = now;
        // A first close result at 0 ms sets the start; a close result at 900 ms or later makes
        // ready true.
        _faceSince ??= now;
        var ready = now - _faceSince.Value >= FaceHoldTime;

        Dispatcher.BeginInvoke(() =>
        {
            // The posted action may run after the window closed.
            if (Volatile.Read(ref _closed) == 1) return;

            if (ready)
            {
                ShowHint("Taking photo...");
                // If several ready results get queued, TakePhoto's Jpeg check stops a second
                // encode.
                TakePhoto();
            }
            else
            {
                ShowHint("Hold still...");
            }
        });
    }

    void ShowHint(string text)
    {
        if (Volatile.Read(ref _closed) == 1) return;
        HintText.Text = text;
        HintBox.Visibility = Visibility.Visible;
    }

    void OnFrame(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        if (Volatile.Read(ref _closed) == 1 || Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            return;

        // Tells the finally block whether the dispatcher callback has taken over clearing _busy.
        var handedOff = false;
        try
        {
            using var frame = sender.TryAcquireLatestFrame();
            var bitmap = frame?.VideoMediaFrame?.SoftwareBitmap;
            if (bitmap is null) return;
            // Detection gets the raw bitmap and makes its own gray copy, so the disposal of frame
            // below does not affect it.
            QueueFaceDetect(bitmap);

            // Copy the frame into BGRA bytes.
            using var cpu = SoftwareBitmap.Convert(
                bitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            var width = cpu.PixelWidth;
            var height = cpu.PixelHeight;
            // A new array is made for each frame because _latest keeps a reference; 1280×720 gives
            // 3,686,400 bytes.
            var bytes = new byte[width * height * 4];
            cpu.CopyToBuffer(bytes.AsBuffer());

            handedOff = true;
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    if (Volatile.Read(ref _closed) == 0)
                        ApplyFrame(bytes, width, height);
                }
                finally
                {
                    Volatile.Write(ref _busy, 0);
                }
            });
        }
        catch (Exception ex)
        {
            AppLog.Warn($"[Camera] frame: {ex.Message}");
        }
        finally
        {
            // When an exception or a missing bitmap stops the hand-off, the flag is cleared here
            // so frames keep flowing.
            if (!handedOff) Volatile.Write(ref _busy, 0);
        }
    }

    void ApplyFrame(byte[] bytes, int width, int height)
    {
        // The bitmap is only reallocated when the frame size changes.
        if (_preview is null || _preview.PixelWidth != width || _preview.PixelHeight != height)
        {
            _preview = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
            Preview.Source = _preview;
        }

        _preview.WritePixels(new Int32Rect(0, 0, width, height), bytes, width * 4, 0);
        _latest = bytes;
        _width = width;
        _height = height;
        StatusText.Visibility = Visibility.Collapsed;
        // Take becomes usable only once a frame exists to encode.
        TakeButton.IsEnabled = true;
    }

    async Task StopAsync()
    {
        // Exchange makes the shutdown run once even if Closed fires again.
        if (Interlocked.Exchange(ref _closed, 1) == 1) return;

        var reader = _reader;
        _reader = null;
        if (reader is not null)
        {
            // Detaching before stopping stops new frames from starting work during teardown.
            reader.FrameArrived -= OnFrame;
            try { await reader.StopAsync().AsTask().ConfigureAwait(true); }
            catch (Exception ex) { AppLog.Warn($"[Camera] stop: {ex.Message}"); }
            reader.Dispose();
        }

        var capture = _capture;
        _capture = null;
        capture?.Dispose();
    }

    void OnTake(object sender, RoutedEventArgs e) => TakePhoto();

    void TakePhoto()
    {
        // Nothing happens before the first frame or after a photo was already taken.
        if (_latest is null || _width <= 0 || _height <= 0 || Jpeg is not null) return;

        try
        {
            Jpeg = StaffCamera.EncodeJpeg(_latest, _width, _height);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
            AppLog.Warn($"[Camera] take: {ex.Message}");
        }
    }

    // Taking a picture from a file is always available, even with a running camera.
    void OnChooseFile(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = TitleText.Text,
            Filter = "Image|*.jpg;*.jpeg;*.png",
        };

        if (dialog.ShowDialog(this) != true) return;

        try
        {
            // The file's bytes are returned unchanged, without re-encoding.
            Jpeg = File.ReadAllBytes(dialog.FileName);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }
    }

    void OnCancel(object sender, RoutedEventArgs e) => Close();

    void ShowStartFailed(Exception ex)
    {
        StatusText.Text = "Camera did not start.";
        // A blocked camera gets a settings hint; other errors show their own message.
        ErrorText.Text = ex is UnauthorizedAccessException
            ? "Camera is blocked. In Windows settings, allow desktop apps to use the camera."
            : ex.Message;
    }

    static MediaFrameSource? ColorSource(MediaCapture capture)
    {
        // The first color source found is used; depth or infrared sources are skipped.
        foreach (var source in capture.FrameSources.Values)
            if (source.Info.SourceKind == MediaFrameSourceKind.Color)
                return source;
        return null;
    }

    static MediaFrameFormat? PreferFormat(MediaFrameSource source)
    {
        MediaFrameFormat? best = null;
        foreach (var format in source.SupportedFormats)
        {
            var video = format.VideoFormat;
            // With widths 640, 1280 and 1920 offered, 1920 is skipped and 1280 chosen; a null
            // result keeps the source's current format.
            if (video is null || video.Width < 320 || video.Width > 1280 || video.Height == 0)
                continue;
            if (best is null || video.Width > best.VideoFormat.Width)
                best = format;
        }
        return best;
    }
}
