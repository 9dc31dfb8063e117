using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using PellaVex.Helpers;

namespace PellaVex.Services;

public sealed class PosAudioService
{
    public const string PrintErrorSoundPrefKey = "printErrorSoundEnabled";

    private static readonly Dictionary<string, string> FileNames = new()
    {
        ["online_order"] = "notice.mp3",
        ["reservation"] = "reservation.mp3",
        ["delivery"] = "delivery.mp3",
        ["print_error"] = "print_error.mp3",
        ["ring"] = "ring.mp3",
    };

    private readonly string _soundDirectory;
    private readonly string _prefPath;
    private MediaPlayer? _player;
    private bool _printErrorSoundEnabled = true;

    public PosAudioService(string? soundDirectory = null, string? prefPath = null)
    {
        _soundDirectory = soundDirectory ?? Path.Combine(AppContext.BaseDirectory, "Assets", "sound");
        _prefPath = prefPath ?? AppPaths.GetFile("audio-prefs.json");
        LoadPrintErrorPref();
    }

    public bool PrintErrorSoundEnabled
    {
        get => _printErrorSoundEnabled;
        set
        {
            _printErrorSoundEnabled = value;
            SavePrintErrorPref();
        }
    }

    public bool PlayPrintError() => _printErrorSoundEnabled && Play("print_error");

    public bool Play(string key)
    {
        if (!FileNames.TryGetValue(key, out var file)) return false;
        var path = Path.Combine(_soundDirectory, file);
        if (!File.Exists(path))
        {
            AppLog.Warn($"[AUDIO] missing {path}");
            return false;
        }

        try
        {
            var uri = new Uri(path, UriKind.Absolute);
            var dispatcher = Application.Current?.Dispatcher;
            void Run()
            {
                _player ??= new MediaPlayer();
                _player.Stop();
                _player.Open(uri);
                _player.Volume = 1;
                _player.Play();
            }

            if (dispatcher != null && !dispatcher.CheckAccess())
                dispatcher.Invoke(Run);
            else
                Run();
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Warn($"[AUDIO] play {key}: {ex.Message}");
            return false;
        }
    }

    private void LoadPrintErrorPref()
    {
        try
        {
            if (!File.Exists(_prefPath)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(_prefPath));
            if (doc.RootElement.TryGetProperty(PrintErrorSoundPrefKey, out var el)
                && el.ValueKind == JsonValueKind.False)
                _printErrorSoundEnabled = false;
        }
        catch
        {
            _printErrorSoundEnabled = true;
        }
    }

    private void SavePrintErrorPref()
    {
        try
        {
            var dir = Path.GetDirectoryName(_prefPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var value = _printErrorSoundEnabled ? "true" : "false";
            File.WriteAllText(_prefPath, $$"""{"printErrorSoundEnabled":{{value}}}""");
        }
        catch (Exception ex)
        {
            AppLog.Warn($"[AUDIO] save pref: {ex.Message}");
        }
    }
}
