/*
 * Supplies the hashing, manifest validation and HTTP download used by the update engine.
 * HttpPayloadSource fetches the manifest with cache-busting and validates it with ManifestRules.
 * It streams each file from a files folder next to the manifest into a .partial file, which is
 * renamed once complete. Hashes are lowercase hex SHA-256, compared ignoring case and surrounding
 * whitespace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SytaNorUpdate;

public static class Hashing
{
    public static string File(string path)
    {
        using var sha = SHA256.Create();
        // Shared read access lets other readers keep the file open while it is hashed.
        using var stream = System.IO.File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
    }

    public static string Bytes(byte[] data) =>
        Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>
    /// Two nulls compare equal, but a null against a hash does not, which is how a missing local
    /// file counts as changed.
    /// </summary>
    public static bool EqualsHex(string? left, string? right) =>
        string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);
}

public sealed class HttpPayloadSource : IPayloadSource, IDisposable
{
    private readonly HttpClient _http;
    private readonly string _manifestUrl;
    private readonly bool _ownsClient;

    public HttpPayloadSource(string manifestUrl, HttpClient? http = null)
    {
        _manifestUrl = manifestUrl;
        // Dispose disposes only a client created here; a client passed in stays the caller's to
        // manage.
        _ownsClient = http == null;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
    }

    public async Task<UpdateManifest> GetManifestAsync(CancellationToken cancellationToken)
    {
        // A time-based query value plus no-cache headers keeps proxies and HTTP caches from
        // serving an old manifest.
        using var request = new HttpRequestMessage(HttpMethod.Get, UncachedManifestUrl(_manifestUrl, DateTimeOffset.UtcNow));
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
        {
            NoCache = true,
            NoStore = true,
        };
        request.Headers.Pragma.ParseAdd("no-cache");

        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var manifest = await JsonSerializer.DeserializeAsync<UpdateManifest>(stream, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        // Validate also handles the null produced by deserializing a JSON null, so an empty or
        // invalid manifest surfaces as InvalidDataException.
        var error = ManifestRules.Validate(manifest);
        if (error != null || manifest == null)
            throw new InvalidDataException(error ?? "manifest is empty");
        return manifest;
    }

    public async Task DownloadAsync(UpdateFileEntry file, string destination, IProgress<int>? percent, CancellationToken cancellationToken)
    {
        var url = FileUrl(_manifestUrl, file.Path);
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // Falls back to the manifest size when the server sends no length. With neither, no
        // percentage is reported.
        var total = response.Content.Headers.ContentLength ?? file.Size;
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        var partial = destination + ".partial";

        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None);
        var buffer = new byte[81920];
        long read = 0;
        int n;
        while ((n = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, n), cancellationToken).ConfigureAwait(false);
            read += n;
            // For example, 40960 bytes read of an 81920-byte file reports 50. Math.Min caps the
            // value at 100 when the body is longer than expected.
            if (total > 0)
                percent?.Report((int)Math.Min(100, read * 100 / total));
        }

        // Closed before the rename: an open file cannot be moved on Windows.
        await output.DisposeAsync().ConfigureAwait(false);
        // Because of the rename, the destination name appears only after the whole stream has been
        // written.
        File.Move(partial, destination, overwrite: true);
    }

    public static string UncachedManifestUrl(string manifestUrl, DateTimeOffset now)
    {
        // A Unix time of 1000 seconds gives "?t=1000", or "&t=1000" when the URL already has a
        // query.
        var separator = manifestUrl.Contains('?') ? "&" : "?";
        return manifestUrl + separator + "t=" + now.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public static Uri FileUrl(string manifestUrl, string relativePath)
    {
        // Resolving "./" drops the manifest's file name. A manifest at .../app/manifest.json with
        // path "bin\My File.dll" gives .../app/files/bin/My%20File.dll.
        var baseUri = new Uri(new Uri(manifestUrl, UriKind.Absolute), "./");
        var segments = relativePath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        var escaped = string.Join("/", segments.Select(Uri.EscapeDataString));
        return new Uri(baseUri, "files/" + escaped);
    }

    public void Dispose()
    {
        if (_ownsClient)
            _http.Dispose();
    }
}

public static class ManifestRules
{
    /// <summary>
    /// Returns the first problem found as a message, or null when the manifest is usable. Callers
    /// treat any non-null value as fatal.
    /// </summary>
    public static string? Validate(UpdateManifest? manifest)
    {
        if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version))
            return "manifest version is missing";
        if (manifest.Files == null || manifest.Files.Count == 0)
            return "manifest has no files";

        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            if (file == null || string.IsNullOrWhiteSpace(file.Path))
                return "manifest path is empty";
            if (file.Size < 0)
                return "manifest size is invalid";
            // A trimmed length of 64 matches the hex form of a SHA-256 digest as Hashing produces
            // it.
            if (string.IsNullOrWhiteSpace(file.Sha256) || file.Sha256.Trim().Length != 64)
                return "manifest sha256 is invalid";
            // Duplicates are compared after unifying slashes and ignoring case, so "Bin/a.dll" and
            // "bin\A.DLL" clash.
            var normalized = file.Path.Replace('\\', '/');
            if (!paths.Add(normalized))
                return "manifest path is duplicated";
        }
        return null;
    }
}
