/*
 * Declares immutable positional records for login credentials and responses, build listings with
 * per-user access, and content chunks, plus one shared JsonSerializerOptions instance for
 * serializing them.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace GALTADOR.Launcher.Core;

public static class JsonDefaults
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive property matching when
    /// reading; WriteIndented only changes serialized output.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };
}

public sealed record LoginRequest(string Username, string Password, bool RememberMe = false);

public sealed record LoginResponse(string Token, string Username, DateTimeOffset ExpiresAt);

public sealed record BuildSummary(
    string Id,
    string DisplayName,
    string Channel,
    string Version,
    DateTimeOffset PublishedAt,
    long Size,
    string Notes);

public sealed record BuildAccess(
    string Username,
    string PinnedBuildId,
    IReadOnlyList<BuildSummary> Builds);

public sealed record ContentChunk(
    string Sha256,
    int Size);
