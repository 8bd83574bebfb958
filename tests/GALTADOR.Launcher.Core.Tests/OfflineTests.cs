using System.Net;
using System.Security.Cryptography;

namespace GALTADOR.Launcher.Core.Tests;

public class OfflineTests
{
    [Theory]
    [InlineData("https://launcher.example", false, true)]
    [InlineData("http://127.0.0.1:5080", true, true)]
    [InlineData("http://127.0.0.1:5080", false, false)]
    [InlineData("http://launcher.example", true, false)]
    [InlineData("https://player:secret@launcher.example", false, false)]
    [InlineData("https://launcher.example/?channel=beta", false, false)]
    [InlineData("https://launcher.example/#top", false, false)]
    public void ConnectsOverHttpsOrAllowedLoopbackHttpOnly(string serverUrl, bool allowLoopbackHttp, bool accepted)
    {
        var connect = () => new LauncherApi(serverUrl, allowLoopbackHttp).Dispose();
        if (accepted) connect();
        else Assert.Throws<InvalidOperationException>(connect);
    }

    [Theory]
    [InlineData(-1, 'a', 64)]
    [InlineData(60, 'a', 63)]
    [InlineData(60, 'g', 64)]
    public async Task RefusesExpiredOrMalformedSavedSessionBeforeAnyRequest(int minutes, char digit, int length)
    {
        using var api = new LauncherApi("https://launcher.invalid");
        var session = new LoginResponse(new string(digit, length), "alice", DateTimeOffset.UtcNow.AddMinutes(minutes));
        var error = await Assert.ThrowsAsync<LauncherApiException>(() => api.ResumeSessionAsync(session));
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
    }

    [Theory]
    [InlineData("stable-1.0", 'a', 1, true)]
    [InlineData("../stable-1.0", 'a', 1, false)]
    [InlineData("stable-1.0", 'A', 1, false)]
    [InlineData("stable-1.0", 'a', -1, false)]
    public void ValidatesManifest(string buildId, char hashDigit, int chunkSize, bool valid)
    {
        var manifest = new BuildManifest(
            new BuildSummary(buildId, "GALTADOR", "stable", "1.0.0", DateTimeOffset.UnixEpoch, chunkSize, ""),
            [new ContentChunk(new string(hashDigit, 64), chunkSize)]);
        if (valid) manifest.Validate();
        else Assert.Throws<InvalidDataException>(manifest.Validate);
    }

    [Theory]
    [InlineData("stable-1.0", true)]
    [InlineData("Stable", false)]
    [InlineData("con", false)]
    [InlineData("stable/1.0", false)]
    public void ChecksIdentifiers(string value, bool valid)
    {
        if (valid) Assert.Equal(value, SafePaths.Identifier(value));
        else Assert.Throws<InvalidDataException>(() => SafePaths.Identifier(value));
    }

    [Theory]
    [InlineData("api/builds/stable-1.0/manifest", true)]
    [InlineData("api/../secret", false)]
    [InlineData("api\\builds", false)]
    [InlineData("/etc/passwd", false)]
    [InlineData("games/CON.txt", false)]
    [InlineData("games/save.", false)]
    [InlineData("api//builds", false)]
    public void ChecksRelativePaths(string path, bool valid)
    {
        if (valid) Assert.Equal(path, SafePaths.Relative(path));
        else Assert.Throws<InvalidDataException>(() => SafePaths.Relative(path));
    }

    [Fact]
    public void KeepsPathsUnderTheirRootAndOffLinks()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        Assert.Equal(Path.Combine(root, "game", "data.pak"), SafePaths.Under(root, "game/data.pak"));
        Assert.Throws<InvalidDataException>(() => SafePaths.Under(root, "game/../../escape"));
        Directory.CreateSymbolicLink(Path.Combine(root, "link"), Path.GetTempPath());
        Assert.Throws<InvalidDataException>(() => SafePaths.Under(root, "link/data.pak"));
    }

    [Fact]
    public async Task MatchesFilesBySizeAndSha256()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "chunk");
        await File.WriteAllTextAsync(file, "chunk");
        var hash = Convert.ToHexStringLower(SHA256.HashData("chunk"u8));
        Assert.True(await SafePaths.MatchesAsync(file, 5, hash));
        Assert.False(await SafePaths.MatchesAsync(file, 4, hash));
        Assert.False(await SafePaths.MatchesAsync(file, 5, new string('0', 64)));
        Assert.False(await SafePaths.MatchesAsync(file + ".missing", 5, hash));
    }
}
