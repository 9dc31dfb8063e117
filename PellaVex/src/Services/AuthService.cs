/*
 * Signs a user in by posting the user ID, the password and a per-device token to the login
 * endpoint. The response is turned into a Branch, which is stored in the session only when it has
 * a positive serial number. Failures come back as AuthResult values rather than exceptions,
 * carrying the server's error or a fixed message.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>POST /Auth/login（login.js）。</summary>
public sealed class AuthService
{
    private readonly RestApiService _api;
    private readonly SessionService _session;
    private readonly DeviceIdService _deviceId;

    public AuthService(RestApiService api, SessionService session, DeviceIdService deviceId)
    {
        _api = api;
        _session = session;
        _deviceId = deviceId;
    }

    public RestApiService Api => _api;

    public async Task<AuthResult> LoginAsync(string userId, string password, CancellationToken cancellationToken = default)
    {
        AppLog.Info("Login request started");

        // The device token is sent with every login request and comes from the device ID service,
        // which reuses an existing token or creates one.
        var deviceToken = _deviceId.GetOrCreateDeviceToken();
        var fields = new Dictionary<string, string>
        {
            ["p_userid"] = userId,
            ["p_userpw"] = password,
            ["p_device_token"] = deviceToken
        };

        // An empty access token is passed because there is no session yet.
        var response = await _api.PostFormAsync("/Auth/login", fields, "", cancellationToken).ConfigureAwait(false);

        if (!response.Status)
        {
            AppLog.Warn("Login failure: " + response.Error);
            return AuthResult.Fail(response.Error ?? "Login failed");
        }

        var branch = ParseBranch(response.Response);
        if (branch is null)
        {
            AppLog.Warn("Login failure: empty response");
            return AuthResult.Fail("Empty login response");
        }

        // A branch without a positive serial is rejected before the session is saved, so any
        // existing session stays as it was.
        if (branch.Sn <= 0)
        {
            AppLog.Warn("Login failure: sn <= 0");
            return AuthResult.Fail("Invalid branch");
        }

        _session.Save(branch);
        AppLog.Info($"Login success. Branch SN={branch.Sn}");
        return AuthResult.Ok(branch);
    }

    public void Logout() => _session.Clear();

    /// <summary>
    /// An object is deserialized directly. For an array, only the first element is used and the
    /// rest are ignored. Empty arrays, null, undefined and other kinds give null.
    /// </summary>
    public static Branch? ParseBranch(JsonElement response)
    {
        if (response.ValueKind == JsonValueKind.Undefined || response.ValueKind == JsonValueKind.Null)
            return null;
        if (response.ValueKind == JsonValueKind.Array)
        {
            if (response.GetArrayLength() == 0)
                return null;
            return JsonSerializer.Deserialize<Branch>(response[0].GetRawText(), JsonOptions.Default);
        }
        if (response.ValueKind == JsonValueKind.Object)
            return JsonSerializer.Deserialize<Branch>(response.GetRawText(), JsonOptions.Default);
        return null;
    }
}

/// <summary>
/// Ok always carries a Branch and sets Success; Fail carries only an Error message.
/// </summary>
public sealed class AuthResult
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    public Branch? Branch { get; init; }

    public static AuthResult Ok(Branch branch) => new() { Success = true, Branch = branch };
    public static AuthResult Fail(string error) => new() { Success = false, Error = error };
}
