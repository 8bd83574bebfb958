using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;

namespace GALTADOR.Launcher.Core.Tests;

public sealed class StandInServer : IAsyncLifetime
{
    private WebApplication? _app;
    public string Url { get; private set; } = "";

    public async Task InitializeAsync()
    {
        var content = Path.GetFullPath("../../../../../stubs/LauncherServer/content", AppContext.BaseDirectory);
        _app = LauncherServer.Build(["--content", content, "--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        Url = _app.Urls.First();
    }

    public async Task DisposeAsync() => await _app!.DisposeAsync();
}

public class StandInTests(StandInServer server) : IClassFixture<StandInServer>
{
    private async Task<LauncherApi> SignedInAsync()
    {
        var api = new LauncherApi(server.Url, allowLoopbackHttp: true);
        await api.LoginAsync(" Alice ", "wonderland");
        return api;
    }

    [Fact]
    public async Task RefusesWrongPassword()
    {
        using var api = new LauncherApi(server.Url, allowLoopbackHttp: true);
        var error = await Assert.ThrowsAsync<LauncherApiException>(() => api.LoginAsync("alice", "wrong"));
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
        Assert.Equal("Sign in again, or check your username and password.", error.Message);
    }

    [Fact]
    public async Task SignsInListsBuildsAndFetchesManifests()
    {
        using var api = await SignedInAsync();
        Assert.Equal("alice", api.Username);
        var access = await api.GetBuildsAsync();
        Assert.Equal("stable-1.0", access.PinnedBuildId);
        Assert.Contains(access.Builds, build => build.Id == access.PinnedBuildId);
        Assert.Equal(2, (await api.GetManifestAsync(access.PinnedBuildId)).Chunks.Count);
        var forbidden = await Assert.ThrowsAsync<LauncherApiException>(() => api.GetManifestAsync("beta-1.1"));
        Assert.Equal(HttpStatusCode.Forbidden, forbidden.StatusCode);
        var unknown = await Assert.ThrowsAsync<LauncherApiException>(() => api.GetManifestAsync("nightly-9.9"));
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public async Task DownloadsChunksThatPassTheirIntegrityCheck()
    {
        using var api = await SignedInAsync();
        var chunk = (await api.GetManifestAsync("stable-1.0")).Chunks[0];
        var folder = Directory.CreateTempSubdirectory().FullName;
        var file = Path.Combine(folder, chunk.Sha256);
        await api.DownloadChunkAsync("stable-1.0", chunk, file);
        Assert.True(await SafePaths.MatchesAsync(file, chunk.Size, chunk.Sha256));
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            api.DownloadChunkAsync("stable-1.0", chunk with { Size = chunk.Size + 1 }, Path.Combine(folder, "wrong")));
        Assert.Equal([file], Directory.GetFiles(folder));
    }

    [Fact]
    public async Task SavedSessionResumesUntilSignOut()
    {
        using var first = new LauncherApi(server.Url, allowLoopbackHttp: true);
        var saved = JsonSerializer.Serialize(
            await first.LoginAsync("alice", "wonderland", rememberMe: true), JsonDefaults.Options);
        using var second = new LauncherApi(server.Url, allowLoopbackHttp: true);
        var access = await second.ResumeSessionAsync(JsonSerializer.Deserialize<LoginResponse>(saved, JsonDefaults.Options)!);
        Assert.Equal(("alice", "stable-1.0"), (second.Username, access.PinnedBuildId));
        await first.LogoutAsync();
        var error = await Assert.ThrowsAsync<LauncherApiException>(() => second.GetBuildsAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
        Assert.Null(second.Username);
    }
}
