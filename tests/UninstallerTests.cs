/*
 * Tests for Uninstaller. Each test gets its own temp folder, and the Start Menu folder variable
 * points into that folder. Install builds a full root: two versions, the front door placed twice,
 * the current pointer, settings, cache, staging, mods, a log, a released lock, an optional foreign
 * file and a shortcut. The tests then call Uninstaller.Remove and check by name what is left.
 * Whether settings are kept, which folder the setup runs from, and whether a lock is held or a
 * link is used decide what goes.
 */
using System.Text;
using ACSetupWizard;
using Xunit;

public class UninstallerTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance gives each test its own folder, because xUnit builds a new class
    /// instance for every test.
    /// </summary>
    private readonly string _temp = Path.Combine(Path.GetTempPath(), "uninst-" + Guid.NewGuid().ToString("N"));
    private readonly string _root;
    private readonly string _elsewhere;
    /// <summary>
    /// The same entry is passed to every Remove call.
    /// </summary>
    private readonly UninstallEntry _entry = new("Software\\Test");
    private readonly StartMenuShortcut _shortcut;
    /// <summary>
    /// Remove writes its log lines here through _log.Add; the first test checks that one of them
    /// names the foreign file.
    /// </summary>
    private readonly List<string> _log = [];

    public UninstallerTests()
    {
        _root = Path.Combine(_temp, "Mattekar");
        _elsewhere = Path.Combine(_temp, "download");
        // This is set before ForThisUser runs so that call sees the temp menu folder; Dispose
        // clears it again.
        Environment.SetEnvironmentVariable(StartMenuShortcut.FolderVariable, Path.Combine(_temp, "menu"));
        _shortcut = StartMenuShortcut.ForThisUser();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(StartMenuShortcut.FolderVariable, null);
        // The recursive delete also removes what the tests expect to be left, such as notes.txt,
        // Mods and the link.
        Directory.Delete(_temp, recursive: true);
    }

    /// <summary>An installed root as the install leaves it, used once, with a file that is no one's.</summary>
    private string Install(bool foreign = true)
    {
        string v1 = PlayerLayout.VersionDirectory(_root, "1.0.0");
        // A release manifest is written for both versions, so both appear under the versions
        // folder.
        PlayerLayout.WriteReleaseManifest(_root, "1.0.0", Encoding.UTF8.GetBytes("{}"));
        PlayerLayout.WriteReleaseManifest(_root, "2.0.0", Encoding.UTF8.GetBytes("{}"));
        string v2 = PlayerLayout.VersionDirectory(_root, "2.0.0");
        File.WriteAllText(Path.Combine(v1, "Mattekar.exe"), "door 1");
        File.WriteAllText(Path.Combine(v2, "Mattekar.exe"), "door 2");
        Directory.CreateDirectory(Path.Combine(v2, "setup"));
        // The setup executable sits inside version 2.0.0; the pending test runs from this folder.
        File.WriteAllText(Path.Combine(v2, "setup", "SelvaNor.exe"), "setup");
        PlayerLayout.PlaceFrontDoor(_root, v1);
        PlayerLayout.PlaceFrontDoor(_root, v2);   // keeps the first aside, as an uncommitted install does
        PlayerLayout.WriteCurrent(_root, "stable", "2.0.0", "1.0.0");
        PlayerLayout.WriteUpdateSettings(_root, new UpdateSettings("stable", "http://127.0.0.1/", null, "C:\\AC"));
        Directory.CreateDirectory(PlayerLayout.CacheDirectory(_root));
        File.WriteAllText(Path.Combine(PlayerLayout.CacheDirectory(_root), "cell.bin"), "cache");
        Directory.CreateDirectory(Path.Combine(UpdateHandoff.StagingRoot(_root), "3.0.0"));
        Directory.CreateDirectory(PlayerMods.Folder(_root));
        File.WriteAllText(Path.Combine(PlayerMods.Folder(_root), "mod.dll"), "mod");
        File.WriteAllText(Path.Combine(_root, "MattekarSetup.log"), "log");
        // The lock is taken and released at once, so WhyNot returns null here, while the refusal
        // test holds Lock to get a refusal.
        PlayerLayout.TryLock(_root)!.Dispose();
        // When present, this file is not the setup's, and Remove reports it in Foreign instead of
        // deleting it.
        if (foreign) File.WriteAllText(Path.Combine(_root, "notes.txt"), "mine, not the setup's");
        Directory.CreateDirectory(Path.GetDirectoryName(_shortcut.LinkPath)!);
        // The shortcut file exists before every Remove, so the tests can check whether Remove left
        // it.
        File.WriteAllText(_shortcut.LinkPath, "link");
        // Returns v2 so a test can find its setup folder.
        return v2;
    }

    /// <summary>
    /// Ordinal sorting gives the array assertions a fixed order to compare against.
    /// </summary>
    private string[] Names(string dir) =>
        Directory.EnumerateFileSystemEntries(dir).Select(p => Path.GetFileName(p)!).Order(StringComparer.Ordinal).ToArray();

    [Fact]
    public void AnUninstallKeepingSettingsRemovesOnlyTheSetupsFiles()
    {
        Install();
        Assert.True(Uninstaller.IsInstall(_root) && Uninstaller.HasSettings(_root));
        Assert.Null(Uninstaller.WhyNot(_root));

        // The root has a trailing separator, yet Foreign is compared against the bare path, so
        // both forms must resolve to the same root. _elsewhere is never created, so nothing is
        // pending.
        var result = Uninstaller.Remove(_root + Path.DirectorySeparatorChar, false, _entry, _shortcut, _elsewhere, _log.Add);

        Assert.True(result.Complete);
        Assert.True(result.SettingsKept);
        Assert.Null(result.Pending);
        Assert.Equal([Path.Combine(_root, "notes.txt")], result.Foreign);
        // With false for the settings flag, what stays is the log, Mods with its mod, the foreign
        // file and settings.json; versions, cache, staging and the front door go.
        Assert.Equal(["MattekarSetup.log", "Mods", "notes.txt", "settings.json"], Names(_root));
        Assert.Equal(["mod.dll"], Names(PlayerMods.Folder(_root)));
        Assert.False(Uninstaller.IsInstall(_root));
        // The shortcut is the default install's; another root's uninstall leaves it.
        Assert.True(File.Exists(_shortcut.LinkPath));
        Assert.Contains(_log, line => line.Contains("notes.txt"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void RemovingSettingsLeavesOnlyWhatIsNotTheSetups(bool foreign)
    {
        Install(foreign);

        // Passing true removes settings as well; only the foreign file is left, and if there is
        // none the root itself is removed.
        var result = Uninstaller.Remove(_root, true, _entry, _shortcut, _elsewhere, _log.Add);

        Assert.True(result.Complete);
        Assert.False(result.SettingsKept);
        if (foreign)
            Assert.Equal(["notes.txt"], Names(_root));
        else
            Assert.False(Directory.Exists(_root));   // nothing left, so the root goes too
    }

    [Fact]
    public void TheSetupFolderItRunsFromComesBackPending()
    {
        string setup = Path.Combine(Install(), "setup");

        // The setup folder, given with a trailing separator, is the running location. It comes
        // back as Pending without the separator, and Complete is still true.
        var result = Uninstaller.Remove(_root, true, _entry, _shortcut, setup + Path.DirectorySeparatorChar, _log.Add);

        Assert.True(result.Complete);
        Assert.Equal(setup, result.Pending);
        Assert.True(File.Exists(Path.Combine(setup, "SelvaNor.exe")));
        Assert.Equal(["setup"], Names(Path.GetDirectoryName(setup)!));
        // Only the chain of folders down to the pending setup folder survives, so versions holds
        // just 2.0.0 and 2.0.0 holds just setup.
        Assert.Equal(["2.0.0"], Names(Path.Combine(_root, "versions")));
        Assert.Equal(["notes.txt", "versions"], Names(_root));
    }

    [Fact]
    public void AnotherSetupsLockOrALinkedRootIsRefused()
    {
        Install();
        // While another holder has the lock, WhyNot names it and Remove refuses without touching
        // the root.
        using (PlayerLayout.Lock(_root))
        {
            Assert.Contains("Another setup", Uninstaller.WhyNot(_root));
            var result = Uninstaller.Remove(_root, true, _entry, _shortcut, _elsewhere, _log.Add);
            Assert.NotNull(result.Refusal);
            Assert.False(result.Complete);
        }
        Assert.True(Uninstaller.IsInstall(_root));

        string link = Path.Combine(_temp, "link");
        // A symbolic link to the root is refused by both calls, and the real root stays installed.
        Directory.CreateSymbolicLink(link, _root);
        Assert.Contains("link", Uninstaller.WhyNot(link));
        Assert.NotNull(Uninstaller.Remove(link, true, _entry, _shortcut, _elsewhere, _log.Add).Refusal);
        Assert.True(Uninstaller.IsInstall(_root));
    }
}
