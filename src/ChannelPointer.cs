namespace ACSetupWizard;

/// <summary>
/// What the "latest" pointer asset says the current release of a channel is.
/// </summary>
public sealed record ChannelPointer(
    string? Channel, string? Version, string? ReleaseSha256,
    string? Published, bool Rehearsal, string? Updater = null);
