/*
 * Talks to the launcher's HTTP service: it signs in or resumes a saved session, lists builds,
 * fetches manifests and streams content chunks to disk. Request attaches the bearer token kept in
 * _token to every call after login, and ForgetSession clears it, as CheckResponseAsync also does
 * on a 401. Every request path passes SafePaths.Relative, every non-success status becomes a
 * LauncherApiException, and JSON bodies are capped at 16 MiB. Downloads go to a temporary file,
 * must match the expected size exactly and are then renamed over the destination; chunk downloads
 * are also checked against their SHA-256 afterwards.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace GALTADOR.Launcher.Core;

public sealed class LauncherApi : IBuildSource, IDisposable
{
    private readonly HttpClient _http;
    private string? _token;
    public string? Username { get; private set; }
    public Uri BaseAddress => _http.BaseAddress!;

    public LauncherApi(string serverUrl, bool allowLoopbackHttp = false)
    {
        var normalized = serverUrl.TrimEnd('/') + "/";
        var uri = new Uri(normalized, UriKind.Absolute);
        // Rejects embedded credentials, query strings, fragments and any non-https scheme; plain
        // http passes only when allowLoopbackHttp is set and the host is a loopback address.
        if (uri.UserInfo.Length > 0 ||
            uri.Query.Length > 0 || uri.Fragment.Length > 0 ||
            (uri.Scheme != "https" && (!allowLoopbackHttp || uri.Scheme != "http" || !uri.IsLoopback)))
            throw new InvalidOperationException(
                "The launcher service requires HTTPS. HTTP is allowed only for a local development server.");
        // With redirects and cookies disabled, requests stay on the validated base address and the
        // only credential sent is the bearer header from Request.
        _http = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false
        })
            { BaseAddress = uri, Timeout = TimeSpan.FromMinutes(5) };
    }

    public async Task<LoginResponse> LoginAsync(string username, string password, CancellationToken ct = default, bool rememberMe = false)
    {
        // Clearing first means the login request carries no old Authorization header, and a failed
        // login leaves no session behind.
        ForgetSession();
        using var request = Request(HttpMethod.Post, "api/auth/login");
        request.Content = JsonContent.Create(
            new LoginRequest(username.Trim().ToLowerInvariant(), password, rememberMe), options: null);
        using var response = await _http.SendAsync(request, ct);
        await CheckResponseAsync(response);
        var login = await ReadJsonAsync<LoginResponse>(response, ct);
        _token = login.Token;
        Username = login.Username;
        return login;
    }

    public async Task<BuildAccess> ResumeSessionAsync(LoginResponse session, CancellationToken ct = default)
    {
        ForgetSession();
        // Checks locally before any network call that the session has not expired and that its
        // token is exactly 64 hex characters.
        if (session.ExpiresAt <= DateTimeOffset.UtcNow || session.Token is not { Length: 64 } ||
            !session.Token.All(Uri.IsHexDigit))
            throw new LauncherApiException(HttpStatusCode.Unauthorized,
                "Your saved login has expired. Please sign in again.");
        SafePaths.Identifier(session.Username);
        _token = session.Token;
        try
        {
            // The build list serves as the server-side check of the token, and Username is taken
            // from the server's reply, not the saved session.
            var access = await GetBuildsAsync(ct);
            Username = access.Username;
            return access;
        }
        catch
        {
            // Any failure, cancellation included, drops the token so a rejected saved session is
            // not reused by later calls.
            ForgetSession();
            throw;
        }
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        // The response status is not inspected; the finally block clears the local session even if
        // the request throws or is cancelled.
        try
        {
            using var request = Request(HttpMethod.Post, "api/auth/logout");
            using var response = await _http.SendAsync(request, ct);
        }
        finally
        {
            ForgetSession();
        }
    }

    public void ForgetSession()
    {
        _token = null;
        Username = null;
    }

    public Task<BuildAccess> GetBuildsAsync(CancellationToken ct = default) =>
        GetJsonAsync<BuildAccess>("api/builds", ct);

    public async Task<BuildManifest> GetManifestAsync(string buildId, CancellationToken cancellationToken = default)
    {
        var manifest = await GetJsonAsync<BuildManifest>(
            $"api/builds/{SafePaths.Identifier(buildId)}/manifest", cancellationToken);
        manifest.Validate();
        if (manifest.Build.Id != buildId) throw new InvalidDataException("The server returned the wrong build.");
        return manifest;
    }

    public async Task<T> GetJsonAsync<T>(string relativePath, CancellationToken ct = default)
    {
        using var request = Request(HttpMethod.Get, relativePath);
        // ResponseHeadersRead lets ReadJsonAsync stream the body and enforce its size cap instead
        // of the client buffering it all first.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        await CheckResponseAsync(response);
        return await ReadJsonAsync<T>(response, ct);
    }

    public async Task DownloadChunkAsync(
        string buildId,
        ContentChunk chunk,
        string destination,
        Action<long>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Both values go into the URL, so they are validated first; the hash must be 64 lowercase
        // hex digits.
        SafePaths.Identifier(buildId);
        SafePaths.Hash(chunk.Sha256);
        await DownloadFileAsync($"api/builds/{buildId}/chunks/{chunk.Sha256}", destination, chunk.Size, progress,
            cancellationToken);
        // The file is already in place by now, so a size or SHA-256 mismatch deletes the
        // destination itself before throwing.
        if (!await SafePaths.MatchesAsync(destination, chunk.Size, chunk.Sha256, cancellationToken))
        {
            File.Delete(destination);
            throw new InvalidDataException("Downloaded content failed its integrity check. Retry the update.");
        }
    }

    public async Task DownloadFileAsync(
        string relativePath,
        string destination,
        long expectedSize,
        Action<long>? progress = null,
        CancellationToken ct = default)
    {
        using var request = Request(HttpMethod.Get, relativePath);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        await CheckResponseAsync(response);
        // A declared Content-Length that differs fails early; without the header, the byte count
        // in the loop enforces the size.
        if (response.Content.Headers.ContentLength is { } length && length != expectedSize)
            throw new InvalidDataException("The server offered a file with an unexpected size.");

        var target = SafePaths.Under(Path.GetDirectoryName(destination)!, Path.GetFileName(destination));
        // The temp file gets a unique name in the same directory, such as ".data.bin.<32 hex
        // digits>.part", so the final File.Move is a rename within one directory.
        var tempName = $".{Path.GetFileName(target)}.{Guid.NewGuid():N}.part";
        var temp = SafePaths.Under(Path.GetDirectoryName(target)!, tempName);
        long received = 0;
        try
        {
            await using var source = await response.Content.ReadAsStreamAsync(ct);
            await using var output = new FileStream(
                temp,
                new FileStreamOptions
                {
                    Access = FileAccess.Write,
                    Mode = FileMode.CreateNew,
                    Options = FileOptions.Asynchronous | FileOptions.SequentialScan,
                    Share = FileShare.None
                });
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                received += read;
                // The check runs before the write, so the temp file never holds more than
                // expectedSize bytes: with expectedSize 100, a read that lifts received to 150
                // throws before those bytes are written.
                if (received > expectedSize) throw new InvalidDataException("The downloaded file was too large.");
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                progress?.Invoke(received);
            }

            if (received != expectedSize) throw new InvalidDataException("The downloaded file was incomplete.");
            // Closing the stream explicitly releases its FileShare.None handle, which would
            // otherwise block the move.
            await output.DisposeAsync();
            File.Move(temp, target, overwrite: true);
        }
        catch
        {
            // An oversize or short download, or a cancellation, removes the partial temp file and
            // leaves the destination untouched.
            if (File.Exists(temp)) File.Delete(temp);
            throw;
        }
    }

    private HttpRequestMessage Request(HttpMethod method, string path)
    {
        SafePaths.Relative(path);
        var request = new HttpRequestMessage(method, path);
        if (_token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        return request;
    }

    private Task CheckResponseAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return Task.CompletedTask;
        // A 401 drops the token so later calls stop sending a rejected credential.
        if (response.StatusCode == HttpStatusCode.Unauthorized) ForgetSession();
        var message = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "Sign in again, or check your username and password.",
            HttpStatusCode.Forbidden => "Your account does not have access to this build. Refresh the build list.",
            HttpStatusCode.TooManyRequests => "Too many sign-in attempts. Please wait a minute and try again.",
            HttpStatusCode.NotFound => "This release is not available on the server.",
            _ => $"The update service could not complete the request ({(int)response.StatusCode})."
        };
        throw new LauncherApiException(response.StatusCode, message);
    }

    private static async Task<T> ReadJsonAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var buffer = new MemoryStream();
        var bytes = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(bytes, ct)) > 0)
        {
            // The cap of 16 * 1024 * 1024 = 16,777,216 bytes is checked before each write, so the
            // buffer never grows past it.
            if (buffer.Length + read > 16 * 1024 * 1024)
                throw new InvalidDataException("The server response is too large.");
            buffer.Write(bytes, 0, read);
        }

        // A body that deserializes to null, such as the JSON literal null, is an error rather than
        // a result.
        return System.Text.Json.JsonSerializer.Deserialize<T>(buffer.ToArray(), JsonDefaults.Options)
            ?? throw new InvalidDataException("The server returned an empty response.");
    }

    public void Dispose()
    {
        ForgetSession();
        _http.Dispose();
    }
}
