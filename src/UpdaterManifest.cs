using System.Collections.Generic;

namespace ACSetupWizard;

/// <summary>
/// The manifest describing the updater-level files of a published release.
/// </summary>
public sealed record UpdaterManifest(string? Version, string? Entry, IReadOnlyList<ReleaseFile> Files);
