// Stand-in for the GALTADOR launcher service, which is not part of this project and can't be had here.
// It serves the endpoints that LauncherApi calls from a content folder: DIR/server.json lists the users and
// the builds, DIR/<build id>/ holds that build's chunks, one file a chunk; sizes and hashes come from the files.
// Start: dotnet run --project stubs/LauncherServer -- --content DIR --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using GALTADOR.Launcher.Core;

LauncherServer.Build(args).Run();

public sealed record ServerUser(string Username, string Password, string PinnedBuildId, string[] Builds);

public sealed record ServerBuild(
    string Id, string DisplayName, string Channel, string Version, DateTimeOffset PublishedAt, string Notes);

public sealed record ServerData(ServerUser[] Users, ServerBuild[] Builds);

public static class LauncherServer
{
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var content = Path.GetFullPath(app.Configuration["content"] ??
                                       throw new InvalidOperationException("Start with --content DIR."));
        var data = JsonSerializer.Deserialize<ServerData>(
            File.ReadAllText(Path.Combine(content, "server.json")), JsonDefaults.Options)!;
        var files = new Dictionary<(string Build, string Sha256), string>();
        var manifests = data.Builds.ToDictionary(build => build.Id, build =>
        {
            var chunks = new List<ContentChunk>();
            foreach (var file in Directory.GetFiles(SafePaths.Under(content, build.Id)).Order())
            {
                var bytes = File.ReadAllBytes(file);
                var chunk = new ContentChunk(Convert.ToHexStringLower(SHA256.HashData(bytes)), bytes.Length);
                files[(build.Id, chunk.Sha256)] = file;
                chunks.Add(chunk);
            }
            return new BuildManifest(new BuildSummary(build.Id, build.DisplayName, build.Channel, build.Version,
                build.PublishedAt, chunks.Sum(chunk => (long)chunk.Size), build.Notes), chunks);
        });
        var sessions = new ConcurrentDictionary<string, (ServerUser User, DateTimeOffset ExpiresAt)>();

        string Token(HttpContext http) => http.Request.Headers.Authorization.ToString().Split(' ').Last();

        ServerUser? Caller(HttpContext http) =>
            sessions.TryGetValue(Token(http), out var session) && session.ExpiresAt > DateTimeOffset.UtcNow
                ? session.User
                : null;

        IResult? Denied(HttpContext http, string id) =>
            Caller(http) is not { } user ? Results.Unauthorized()
            : !manifests.ContainsKey(id) ? Results.NotFound()
            : !user.Builds.Contains(id) ? Results.StatusCode(StatusCodes.Status403Forbidden)
            : null;

        app.MapPost("api/auth/login", (LoginRequest login) =>
        {
            var user = data.Users.FirstOrDefault(user => user.Username == login.Username && user.Password == login.Password);
            if (user is null) return Results.Unauthorized();
            var expiresAt = DateTimeOffset.UtcNow + (login.RememberMe ? TimeSpan.FromDays(30) : TimeSpan.FromHours(12));
            var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            sessions[token] = (user, expiresAt);
            return Results.Ok(new LoginResponse(token, user.Username, expiresAt));
        });
        app.MapPost("api/auth/logout", (HttpContext http) => sessions.TryRemove(Token(http), out _));
        app.MapGet("api/builds", (HttpContext http) => Caller(http) is { } user
            ? Results.Ok(new BuildAccess(user.Username, user.PinnedBuildId,
                user.Builds.Select(id => manifests[id].Build).ToList()))
            : Results.Unauthorized());
        app.MapGet("api/builds/{id}/manifest", (HttpContext http, string id) =>
            Denied(http, id) ?? Results.Ok(manifests[id]));
        app.MapGet("api/builds/{id}/chunks/{sha256}", (HttpContext http, string id, string sha256) =>
            Denied(http, id) ?? (files.TryGetValue((id, sha256), out var file) ? Results.File(file) : Results.NotFound()));
        return app;
    }
}
