/*
 * Tests PlayerLayout's on-disk rules for a player root: the setup lock, placing, restoring and
 * committing the front-door file, the current and previous version records, retiring old versions,
 * linking ready map pairs from a seed, and the update settings. It also tests finding the root
 * from a setup folder and listing player mods with PlayerMods. Each test gets a fresh GUID-named
 * root under the temp path, which Dispose deletes only if the test created it.
 */
using ACSetupWizard;
using Xunit;

public sealed class PlayerLayoutTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "layout-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// Each version's front-door file holds text naming that version, so FrontDoor shows which
    /// version's copy sits in the root.
    /// </summary>
    private string Version(string v, string frontDoor)
    {
        string dir = PlayerLayout.VersionDirectory(_root, v);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "Mattekar.exe"), frontDoor);
        return dir;
    }

    private string FrontDoor => File.ReadAllText(Path.Combine(_root, "Mattekar.exe"));

    [Fact]
    public void OneSetupHoldsTheLockAtATime()
    {
        // While the lock is held, Lock throws and TryLock returns null; once it is disposed, both
        // succeed again.
        using (PlayerLayout.Lock(_root))
        {
            Assert.Throws<SetupRefusalException>(() => PlayerLayout.Lock(_root));
            Assert.Null(PlayerLayout.TryLock(_root));
        }
        using (var again = PlayerLayout.TryLock(_root)) Assert.NotNull(again);
        PlayerLayout.Lock(_root).Dispose();
    }

    [Fact]
    public void AnInstallOverAnInstalledVersion()
    {
        string v1 = Version("1.0.0", "door 1");
        PlayerLayout.PlaceFrontDoor(_root, v1);
        PlayerLayout.WriteCurrent(_root, "stable", "1.0.0", null);
        string v2 = Version("1.1.0", "door 2");
        Version("0.9.0", "door 0");

        // PlaceFrontDoor returns the path where the previous front door was kept, and
        // RestoreFrontDoor puts that copy back.
        string? kept = PlayerLayout.PlaceFrontDoor(_root, v2);
        Assert.Equal("door 2", FrontDoor);
        PlayerLayout.RestoreFrontDoor(_root, kept);
        Assert.Equal("door 1", FrontDoor);

        kept = PlayerLayout.PlaceFrontDoor(_root, v2);
        PlayerLayout.WriteCurrent(_root, "beta", "1.1.0", "1.0.0");
        // Committing after WriteCurrent keeps the new front door and deletes the kept copy.
        PlayerLayout.CommitFrontDoor(_root);
        Assert.Equal("door 2", FrontDoor);
        Assert.False(File.Exists(kept));
        Assert.Equal(("1.1.0", "1.0.0", "beta"), (PlayerLayout.CurrentVersion(_root),
            PlayerLayout.PreviousVersion(_root), PlayerLayout.CurrentChannel(_root)));

        // Every version not in the keep list is removed and named in the result; a null entry is
        // allowed and keeps nothing.
        Assert.Equal(["0.9.0"], PlayerLayout.RetireVersions(_root, ["1.1.0", "1.0.0", null]));
        Assert.Equal(["1.0.0", "1.1.0"],
            Directory.GetDirectories(Path.Combine(_root, "versions")).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void SeedMapLinksTheReadyPairsIntoTheNewVersion()
    {
        string seed = PlayerLayout.VersionDirectory(_root, "1.0.0");
        string staging = Path.Combine("game", "map", "staging");
        // "aa" has a full pack-and-identity pair under ready; "bb" has only its pack.
        foreach (var (sha, files) in new[] {
            ("aa", new[] { MapArtifactDownloader.PackFileName, MapArtifactDownloader.IdentityFileName }),
            ("bb", new[] { MapArtifactDownloader.PackFileName }) })   // half a pair is not ready
        {
            string ready = Path.Combine(seed, staging, sha, "ready");
            Directory.CreateDirectory(ready);
            foreach (var f in files) File.WriteAllText(Path.Combine(ready, f), sha + f);
        }
        string next = PlayerLayout.VersionDirectory(_root, "1.1.0");

        // Only the complete pair is brought across, and the count of 1 says so; the file contents
        // match the seed's.
        Assert.Equal(1, PlayerLayout.SeedMap(seed, next));
        string pack = Path.Combine(next, staging, "aa", "ready", MapArtifactDownloader.PackFileName);
        Assert.Equal("aa" + MapArtifactDownloader.PackFileName, File.ReadAllText(pack));
        Assert.True(File.Exists(Path.Combine(next, staging, "aa", "ready", MapArtifactDownloader.IdentityFileName)));
        Assert.False(Directory.Exists(Path.Combine(next, staging, "bb")));
    }

    [Fact]
    public void RecordChannelKeepsThePlayersChoices()
    {
        // No settings exist before the first record.
        Assert.Null(PlayerLayout.ReadUpdateSettings(_root));
        var baseUri = new Uri("http://127.0.0.1:1/");
        PlayerLayout.RecordChannel(_root, baseUri, "stable", [1, 2, 3], "D1");
        var cfg = PlayerLayout.ReadUpdateSettings(_root)!;
        // The player's changes to Mods and SkippedVersion are written between the two records.
        PlayerLayout.WriteUpdateSettings(_root, cfg with { Mods = false, SkippedVersion = "2.0.0" });

        PlayerLayout.RecordChannel(_root, baseUri, "beta", null, "D2");
        // The second record changes channel and dat value, keeps the first trust key because it
        // passes null, and keeps the player's Mods and SkippedVersion choices.
        Assert.Equal(new UpdateSettings("beta", baseUri.ToString(), Convert.ToBase64String([1, 2, 3]), "D2", "2.0.0", false),
            PlayerLayout.ReadUpdateSettings(_root));
    }

    [Fact]
    public void RootOfVersionSetupFindsTheRootOnlyFromASetupFolder()
    {
        // A trailing separator is accepted; only a path ending in versions/<v>/setup yields the
        // root.
        string setup = Path.Combine(_root, "versions", "1.0.0", "setup") + Path.DirectorySeparatorChar;
        Assert.Equal(_root, PlayerLayout.RootOfVersionSetup(setup));
        Assert.Null(PlayerLayout.RootOfVersionSetup(Path.Combine(_root, "versions", "1.0.0", "game")));
        Assert.Null(PlayerLayout.RootOfVersionSetup(Path.Combine(_root, "other", "1.0.0", "setup")));
    }

    [Fact]
    public void PlayerModsListsTheModsFolder()
    {
        // An empty list is returned when no mods folder exists.
        Assert.Empty(PlayerMods.List(_root));
        string mods = PlayerMods.Folder(_root);
        Directory.CreateDirectory(Path.Combine(mods, "b-folder"));
        File.WriteAllText(Path.Combine(mods, "a.dll"), "");
        // Files and folders are listed by name in name order, even though the folder was created
        // first.
        Assert.Equal(["a.dll", "b-folder"], PlayerMods.List(_root));
    }
}
