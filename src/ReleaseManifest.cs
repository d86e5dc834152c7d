using System.Collections.Generic;

namespace ACSetupWizard;

/// <summary>
/// One piece of a piece-level file.
/// </summary>
public sealed record ReleasePiece(string? Sha256, long Size, bool Gzip, long StoredSize);

/// <summary>
/// One file: a single object named by its own SHA-256, or - when Pieces is present -
/// pieces that concatenate into Size bytes and must hash to Sha256.
/// </summary>
public sealed record ReleaseFile(
    string? Path, long Size, string? Sha256, bool Gzip, long StoredSize,
    IReadOnlyList<ReleasePiece>? Pieces = null)
{
    /// <summary>
    /// Presence alone decides the layout: an empty Pieces list still counts as pieced, so the file
    /// is then read piece by piece rather than as a single object.
    /// </summary>
    public bool Pieced => Pieces != null;
}

/// <summary>
/// The manifest of a player release.
/// </summary>
public sealed record PlayerReleaseManifest(
    string? Version, string? MapManifest, bool Rehearsal, long SizeBytes, IReadOnlyList<ReleaseFile> Files);
