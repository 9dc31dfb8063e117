/*
 * Holds the shared service endpoints, API paths, a schema file name and two timeouts; all are
 * compile-time constants except the TimeSpan values, which are static readonly because a TimeSpan
 * cannot be const.
 */
using System;

namespace PellaVex.Services;

/// <summary>API/资源常量。</summary>
public static class ApiConstants
{
    public const string RestApiUrl = "https://api.pos-vendor.example";
    public const string ImageUrl = "https://res.pos-vendor.example/upload/menu";
    public const string ResourceUrl = "https://res.pos-vendor.example/upload";
    public const string RemoteDbSchemaFile = "db2024.json";
    public const string ExpiredTokenMessage = "Expired Token";
    public const string LoginPath = "/Auth/login";
    public const string ResourcePath = "/Main/resource";
    public const string AppVersionPath = "/Config/app_version";
    public const string WinManifestUrl = "https://pos-vendor.example/download/win/manifest.json";
    /// <summary>
    /// 10_000 ms is 10 seconds, while LongTimeout's 1_000_000 ms works out to about 16.7 minutes.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromMilliseconds(10_000);
    public static readonly TimeSpan LongTimeout = TimeSpan.FromMilliseconds(1_000_000);
}
