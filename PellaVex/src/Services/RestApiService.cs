using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using PellaVex.Helpers;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>
/// Client of the REST backend. Every call answers an <see cref="ApiResponse"/>: a network, HTTP or
/// parse failure comes back as a failed response rather than an exception, because many callers
/// fire and forget. An "Expired Token" reply ends the session.
/// </summary>
public sealed class RestApiService
{
    /// <summary>Setting that points the app at another backend (a stand-in on this machine).</summary>
    public const string ApiUrlVariable = "PELLAVEX_API_URL";

    private readonly HttpClient _http;
    private readonly SessionService _session;

    public RestApiService(HttpClient http, SessionService session)
    {
        _http = http;
        _session = session;
    }

    /// <summary>Read on each call, so the setting applies without a restart.</summary>
    public static string BaseUrl
    {
        get
        {
            var url = Environment.GetEnvironmentVariable(ApiUrlVariable);
            return (string.IsNullOrWhiteSpace(url) ? ApiConstants.RestApiUrl : url).TrimEnd('/');
        }
    }

    /// <summary>A few endpoints are mounted on v2 only.</summary>
    public const string V2Prefix = "/v2";

    public static string BaseUrlV2 => BaseUrl + V2Prefix;

    public Task<ApiResponse> GetAsync(string path, string? accessToken, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Get, BaseUrl + path, null, accessToken, ct, null);

    public Task<ApiResponse> GetV2Async(string path, string? accessToken, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Get, BaseUrlV2 + path, null, accessToken, ct, null);

    public Task<ApiResponse> PostFormAsync(string path, IEnumerable<KeyValuePair<string, string>> fields, string? accessToken,
        CancellationToken ct = default, TimeSpan? timeout = null) =>
        SendAsync(HttpMethod.Post, BaseUrl + path, () => new FormUrlEncodedContent(fields), accessToken, ct, timeout);

    public Task<ApiResponse> PutFormAsync(string path, IEnumerable<KeyValuePair<string, string>> fields, string? accessToken,
        CancellationToken ct = default) =>
        SendAsync(HttpMethod.Put, BaseUrl + path, () => new FormUrlEncodedContent(fields), accessToken, ct, null);

    public Task<ApiResponse> PostJsonAsync(string path, object body, string? accessToken,
        CancellationToken ct = default, TimeSpan? timeout = null) =>
        SendAsync(HttpMethod.Post, BaseUrl + path, () => Json(body), accessToken, ct, timeout);

    public Task<ApiResponse> PutJsonAsync(string path, Dictionary<string, string> body, string? accessToken,
        CancellationToken ct = default) =>
        SendAsync(HttpMethod.Put, BaseUrl + path, () => Json(body), accessToken, ct, null);

    public Task<ApiResponse> DeleteJsonAsync(string path, Dictionary<string, string> body, string? accessToken,
        CancellationToken ct = default) =>
        SendAsync(HttpMethod.Delete, BaseUrl + path, () => Json(body), accessToken, ct, null);

    public Task<ApiResponse> DeleteJsonAsync(string path, object body, string? accessToken,
        CancellationToken ct = default) =>
        SendAsync(HttpMethod.Delete, BaseUrl + path, () => Json(body), accessToken, ct, null);

    public Task<ApiResponse> UploadAsync(string path, MultipartFormDataContent content, string? accessToken,
        CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, BaseUrl + path, () => content, accessToken, ct, null);

    private static HttpContent Json(object body) =>
        new StringContent(JsonSerializer.Serialize(body, JsonOptions.Default), Encoding.UTF8, "application/json");

    private async Task<ApiResponse> SendAsync(HttpMethod method, string url, Func<HttpContent>? content,
        string? accessToken, CancellationToken ct, TimeSpan? timeout)
    {
        ApiResponse response;
        using var timer = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timer.CancelAfter(timeout ?? ApiConstants.DefaultTimeout);
        try
        {
            using var request = new HttpRequestMessage(method, url);
            if (content != null)
                request.Content = content();
            if (!string.IsNullOrEmpty(accessToken))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var reply = await _http.SendAsync(request, timer.Token).ConfigureAwait(false);
            var body = await reply.Content.ReadAsStringAsync(timer.Token).ConfigureAwait(false);
            // The body is read even on a non-2xx reply, since the server puts its error there.
            response = string.IsNullOrWhiteSpace(body)
                ? new ApiResponse { Status = false, Error = "HTTP " + (int)reply.StatusCode }
                : JsonSerializer.Deserialize<ApiResponse>(body, JsonOptions.Default)
                  ?? new ApiResponse { Status = false, Error = "Empty response" };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            AppLog.Warn($"[Rest] {method} {url} failed: {ex.Message}");
            return new ApiResponse { Status = false, Error = ex is OperationCanceledException ? "Request timed out" : ex.Message };
        }

        if (!response.Status && response.Error == ApiConstants.ExpiredTokenMessage && !string.IsNullOrEmpty(accessToken))
            _session.HandleExpiredToken();
        return response;
    }
}
