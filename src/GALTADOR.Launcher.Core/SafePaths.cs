/*
 * Validates identifiers, content hashes and relative paths from the server and resolves them to
 * files under a storage root. Relative is the core check, reused by Identifier and Under. Under
 * and MatchesAsync also refuse paths with a reparse point among their existing components. Each
 * validator returns its input unchanged or throws InvalidDataException.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace GALTADOR.Launcher.Core;

public static partial class SafePaths
{
    [GeneratedRegex("^[a-z0-9][a-z0-9._-]{0,79}$", RegexOptions.CultureInvariant)]
    private static partial Regex IdPattern();
    [GeneratedRegex("^[a-f0-9]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex HashPattern();
    [GeneratedRegex("^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DevicePattern();

    public static string Identifier(string value)
    {
        if (string.IsNullOrEmpty(value) || !IdPattern().IsMatch(value))
            throw new InvalidDataException("Use a lowercase identifier containing letters, numbers, dots, hyphens or underscores.");
        // The segment rules also reject ids the pattern allows, such as "nul", "com1.x" or
        // "build.".
        Relative(value);
        return value;
    }

    public static string Hash(string value)
    {
        if (string.IsNullOrEmpty(value) || !HashPattern().IsMatch(value))
            throw new InvalidDataException("Invalid content hash.");
        return value;
    }

    public static string Relative(string path)
    {
        if (string.IsNullOrEmpty(path) || path.Length > 220 || path.Contains('\\') || Path.IsPathRooted(path))
            throw new InvalidDataException("Unsafe relative path.");
        foreach (var part in path.Split('/'))
        {
            // Empty, "." and ".." segments fail, so "a//b" and "dir/" are rejected; device names
            // are tested on the text before the first dot.
            if (part is "" or "." or ".." || part.EndsWith('.') || part.EndsWith(' ') ||
                part.Any(c => c < 32 || "<>:\"\\|?*".Contains(c)) ||
                DevicePattern().IsMatch(part.Split('.')[0]))
                throw new InvalidDataException("Unsafe relative path.");
        }
        return path;
    }

    public static string Under(string root, string relative)
    {
        Relative(relative);
        // The trailing separator keeps the prefix test from matching a sibling: "/games/xy/f" does
        // not start with "/games/x/".
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(Path.Combine(fullRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Path escaped its storage directory.");
        RejectLinks(fullPath);
        return fullPath;
    }

    public static void RejectLinks(string path)
    {
        // Walks up to the filesystem root, skipping components that do not exist yet, so a file
        // can be checked before it is created.
        for (var cursor = Path.GetFullPath(path); cursor is not null; cursor = Path.GetDirectoryName(cursor))
        {
            if ((File.Exists(cursor) || Directory.Exists(cursor)) &&
                (File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Linked storage paths are not supported.");
        }
    }

    public static async Task<bool> MatchesAsync(string path, long size, string hash, CancellationToken ct = default)
    {
        RejectLinks(path);
        // Comparing the size first rejects wrong-length files without hashing them.
        if (!File.Exists(path) || new FileInfo(path).Length != size) return false;
        await using var stream = File.OpenRead(path);
        var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct)).ToLowerInvariant();
        return actual == hash;
    }
}
