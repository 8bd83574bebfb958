namespace GALTADOR.Launcher.Core;

public sealed record BuildManifest(BuildSummary Build, IReadOnlyList<ContentChunk> Chunks)
{
    public void Validate()
    {
        SafePaths.Identifier(Build.Id);
        foreach (var chunk in Chunks)
        {
            SafePaths.Hash(chunk.Sha256);
            if (chunk.Size < 0) throw new InvalidDataException("Invalid content chunk size.");
        }
    }
}
