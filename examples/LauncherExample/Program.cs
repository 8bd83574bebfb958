// Signs in to a launcher service, lists the account's builds, downloads the pinned build's chunks and signs out.
// Usage: dotnet run --project examples/LauncherExample -- SERVER_URL USERNAME PASSWORD FOLDER
using GALTADOR.Launcher.Core;

if (args.Length != 4)
{
    Console.Error.WriteLine("Usage: LauncherExample SERVER_URL USERNAME PASSWORD FOLDER");
    return 2;
}

try
{
    using var api = new LauncherApi(args[0], allowLoopbackHttp: true);
    await api.LoginAsync(args[1], args[2]);
    var access = await api.GetBuildsAsync();
    foreach (var build in access.Builds)
        Console.WriteLine($"{(build.Id == access.PinnedBuildId ? "*" : " ")} {build.Id}: {build.DisplayName} " +
                          $"{build.Version} ({build.Channel}, {build.Size} bytes)");
    var manifest = await api.GetManifestAsync(access.PinnedBuildId);
    Directory.CreateDirectory(args[3]);
    foreach (var chunk in manifest.Chunks)
    {
        await api.DownloadChunkAsync(manifest.Build.Id, chunk, Path.Combine(args[3], chunk.Sha256));
        Console.WriteLine($"Downloaded {chunk.Sha256} ({chunk.Size} bytes)");
    }
    await api.LogoutAsync();
    return 0;
}
catch (Exception error) when (error is LauncherApiException or InvalidDataException)
{
    Console.Error.WriteLine(error.Message);
    return 1;
}
