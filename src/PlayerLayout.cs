using System.Runtime.InteropServices;
using System.Text.Json;

namespace ACSetupWizard;

/// <summary>The player's choices and the channel they follow, kept in settings.json at the root.</summary>
public sealed record UpdateSettings(
    string? Channel, string? BaseUrl, string? TrustKey, string? DatDirectory,
    string? SkippedVersion = null, bool Mods = true);

/// <summary>
/// The player's folder: versions/{v}/ (one per release, with its release.json), Cache/,
/// current.json, settings.json, setup.lock and the front door Mattekar.exe at the root.
/// </summary>
public static class PlayerLayout
{
    private const string VersionsFolder = "versions";
    private const string SetupFolder = "setup";
    private const string FrontDoorName = "Mattekar.exe";
    // The front door replaced by an install waits here until the install commits or restores it.
    private const string KeptFrontDoorName = FrontDoorName + ".previous";

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true,
    };

    private sealed record Current(string? Channel, string? Version, string? Previous);

    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mattekar");

    public static string VersionDirectory(string root, string version) =>
        Path.Combine(root, VersionsFolder, version);

    public static string CacheDirectory(string root) => Path.Combine(root, "Cache");

    public static string? HostPath(string versionDirectory)
    {
        string host = Path.Combine(versionDirectory, "game", "MattekarHost.exe");
        return File.Exists(host) ? host : null;
    }

    /// <summary>R when <paramref name="directory"/> is R/versions/{v}/setup, else null.</summary>
    public static string? RootOfVersionSetup(string directory)
    {
        var setup = new DirectoryInfo(Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)));
        var versions = setup.Parent?.Parent;
        bool inside = setup.Name.Equals(SetupFolder, StringComparison.OrdinalIgnoreCase)
            && versions != null && versions.Name.Equals(VersionsFolder, StringComparison.OrdinalIgnoreCase);
        return inside ? versions!.Parent?.FullName : null;
    }

    public static string? CurrentVersion(string root) => ReadCurrent(root)?.Version;

    public static string? PreviousVersion(string root) => ReadCurrent(root)?.Previous;

    /// <summary>The channel the current version was installed from.</summary>
    public static string? CurrentChannel(string root) => ReadCurrent(root)?.Channel;

    public static void WriteCurrent(string root, string? channel, string version, string? previous) =>
        WriteJson(Path.Combine(root, "current.json"), new Current(channel, version, previous));

    public static void WriteReleaseManifest(string root, string version, byte[] releaseBytes)
    {
        string dir = VersionDirectory(root, version);
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, "release.json"), releaseBytes);
    }

    /// <summary>Null when there are no settings or they cannot be read.</summary>
    public static UpdateSettings? ReadUpdateSettings(string root) =>
        ReadJson<UpdateSettings>(Path.Combine(root, "settings.json"));

    public static void WriteUpdateSettings(string root, UpdateSettings settings) =>
        WriteJson(Path.Combine(root, "settings.json"), settings);

    /// <summary>
    /// Records the channel an install came from, keeping the player's mods switch and skipped version.
    /// A null key keeps the recorded one while the base is the same: a key of another base would never
    /// verify, and null lets the packaged key apply.
    /// </summary>
    public static void RecordChannel(string root, Uri baseUri, string? channel, byte[]? trustKey, string datDirectory)
    {
        var old = ReadUpdateSettings(root);
        string baseUrl = baseUri.ToString();
        string? key = trustKey != null ? Convert.ToBase64String(trustKey)
            : old?.BaseUrl == baseUrl ? old.TrustKey : null;
        WriteUpdateSettings(root, new UpdateSettings(channel, baseUrl, key, datDirectory,
            old?.SkippedVersion, old?.Mods ?? true));
    }

    /// <summary>The setup lock: one setup works in a root at a time.</summary>
    public static FileStream Lock(string root) => TryLock(root) ?? throw new SetupRefusalException(
        $"Another Mattekar setup is already working in {root}. Let it finish, then try again.");

    /// <summary>The setup lock, or null when another setup holds it.</summary>
    public static FileStream? TryLock(string root)
    {
        Directory.CreateDirectory(root);
        try
        {
            return new FileStream(Path.Combine(root, "setup.lock"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException e) when (IsSharingViolation(e)) { return null; }
    }

    /// <summary>
    /// Copies the version's Mattekar.exe to the root. The one it replaces is kept aside (moved, not
    /// overwritten, so a running front door is no obstacle); returns that path, or null if there was none.
    /// </summary>
    public static string? PlaceFrontDoor(string root, string versionDirectory)
    {
        string door = Path.Combine(root, FrontDoorName);
        string kept = Path.Combine(root, KeptFrontDoorName);
        string incoming = door + ".new";
        // Copied beside it first, so a failed copy leaves the old front door in place.
        File.Copy(Path.Combine(versionDirectory, FrontDoorName), incoming, overwrite: true);
        string? retained = null;
        if (File.Exists(door))
        {
            File.Move(door, kept, overwrite: true);
            retained = kept;
        }
        File.Move(incoming, door);
        return retained;
    }

    /// <summary>Puts back the front door PlaceFrontDoor replaced (none when <paramref name="retained"/> is null).</summary>
    public static void RestoreFrontDoor(string root, string? retained)
    {
        string door = Path.Combine(root, FrontDoorName);
        if (retained != null) File.Move(retained, door, overwrite: true);
        else File.Delete(door);
    }

    public static void CommitFrontDoor(string root) => File.Delete(Path.Combine(root, KeptFrontDoorName));

    /// <summary>Deletes every version folder not named in <paramref name="keep"/>; returns the names removed.</summary>
    public static IReadOnlyList<string> RetireVersions(string root, IReadOnlyCollection<string?> keep)
    {
        string versions = Path.Combine(root, VersionsFolder);
        if (!Directory.Exists(versions)) return [];
        var removed = new List<string>();
        foreach (var dir in new DirectoryInfo(versions).GetDirectories().OrderBy(d => d.Name, StringComparer.Ordinal))
        {
            if (keep.Contains(dir.Name)) continue;
            dir.Delete(recursive: true);
            removed.Add(dir.Name);
        }
        return removed;
    }

    /// <summary>
    /// Links the seed version's ready map pairs (game/map/staging/{sha}/ready) into the same place
    /// under the new version, so the map stage finds them ready. Returns the number of pairs.
    /// </summary>
    public static int SeedMap(string seedVersionDirectory, string versionDirectory)
    {
        string staging = Path.Combine(MapArtifactDownloader.MapRootDirectoryName, MapArtifactDownloader.StagingDirectoryName);
        string from = Path.Combine(seedVersionDirectory, "game", staging);
        if (!Directory.Exists(from)) return 0;
        string[] pair = [MapArtifactDownloader.PackFileName, MapArtifactDownloader.IdentityFileName];
        int count = 0;
        foreach (string shaDir in Directory.GetDirectories(from))
        {
            string ready = Path.Combine(shaDir, "ready");
            if (!pair.All(name => File.Exists(Path.Combine(ready, name)))) continue;
            string target = Path.Combine(versionDirectory, "game", staging, Path.GetFileName(shaDir), "ready");
            Directory.CreateDirectory(target);
            foreach (string name in pair)
                LinkOrCopy(Path.Combine(ready, name), Path.Combine(target, name));
            count++;
        }
        return count;
    }

    /// <summary>A hard link where the file system makes one, else a copy.</summary>
    internal static void LinkOrCopy(string source, string target)
    {
        File.Delete(target);
        if (!(OperatingSystem.IsWindows() && CreateHardLink(target, source, IntPtr.Zero)))
            File.Copy(source, target);
    }

    [DllImport("kernel32.dll", EntryPoint = "CreateHardLinkW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLink(string fileName, string existingFileName, IntPtr securityAttributes);

    // Windows reports a held file as ERROR_SHARING_VIOLATION (32) or ERROR_LOCK_VIOLATION (33);
    // elsewhere .NET's emulation of FileShare.None throws a plain IOException.
    private static bool IsSharingViolation(IOException e) =>
        !OperatingSystem.IsWindows() || (e.HResult & 0xFFFF) is 32 or 33;

    private static Current? ReadCurrent(string root) => ReadJson<Current>(Path.Combine(root, "current.json"));

    private static T? ReadJson<T>(string path) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), Json); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    // Written beside and moved into place, so a reader never sees half a file.
    private static void WriteJson<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temp = path + ".tmp";
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(value, Json));
        File.Move(temp, path, overwrite: true);
    }
}

public static class PlayerMods
{
    public static string Folder(string root) => Path.Combine(root, "Mods");

    /// <summary>The names of the files and folders in the Mods folder, sorted; empty when it is absent.</summary>
    public static IReadOnlyList<string> List(string root)
    {
        string folder = Folder(root);
        if (!Directory.Exists(folder)) return [];
        return Directory.EnumerateFileSystemEntries(folder).Select(p => Path.GetFileName(p))
            .Order(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
