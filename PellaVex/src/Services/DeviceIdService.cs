using System.Text.Json;

namespace PellaVex.Services;

/// <summary>
/// One stable token per machine, sent with each login. Kept in device.json so a backup and
/// restore carries it over; a missing or bad file gives a new token.
/// </summary>
public sealed class DeviceIdService
{
    private const string FileName = "device.json";
    private readonly object _gate = new();
    private string? _token;

    public string GetOrCreateDeviceToken()
    {
        lock (_gate)
        {
            if (_token != null)
                return _token;
            var path = AppPaths.GetFile(FileName);
            try
            {
                if (File.Exists(path))
                {
                    var stored = JsonSerializer.Deserialize<DeviceFile>(File.ReadAllText(path));
                    if (!string.IsNullOrWhiteSpace(stored?.DeviceToken))
                        return _token = stored.DeviceToken;
                }
            }
            catch (Exception ex)
            {
                Helpers.AppLog.Warn("[Device] token read failed: " + ex.Message);
            }

            _token = Guid.NewGuid().ToString("N");
            try
            {
                AppPaths.EnsureDirectory();
                File.WriteAllText(path, JsonSerializer.Serialize(new DeviceFile { DeviceToken = _token }));
            }
            catch (Exception ex)
            {
                Helpers.AppLog.Warn("[Device] token write failed: " + ex.Message);
            }
            return _token;
        }
    }

    private sealed class DeviceFile
    {
        public string DeviceToken { get; set; } = "";
    }
}
