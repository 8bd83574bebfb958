/*
 * Abstraction for fetching a build's manifest and downloading its content chunks to a file, with
 * byte-count progress.
 */
namespace GALTADOR.Launcher.Core;

public interface IBuildSource
{
    Task<BuildManifest> GetManifestAsync(string buildId, CancellationToken cancellationToken = default);
    Task DownloadChunkAsync(string buildId, ContentChunk chunk, string destination, Action<long>? progress = null,
        CancellationToken cancellationToken = default);
}
