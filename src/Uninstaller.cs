using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;

namespace ACSetupWizard;

/// <summary>
/// What an uninstall removes from a root: the setup's own things go, the
/// player's stay unless asked otherwise, and anything else is left alone.
/// </summary>
public static class Uninstaller
{
    private const string VersionsFolder = "versions";
    private const string FrontDoor = "Mattekar.exe";
    private const string SettingsFile = "settings.json";
    private const string LockFile = "setup.lock";

    // Windows paths ignore case; elsewhere two spellings are two folders.
    private static StringComparison PathCase =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    public static string FullRoot(string root) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));

    public static bool IsInstall(string root)
    {
        root = FullRoot(root);
        return File.Exists(Path.Combine(root, "current.json")) ||
               Directory.Exists(Path.Combine(root, VersionsFolder));
    }

    public static string? WhyNot(string root)
    {
        root = FullRoot(root);
        if (LinkReason(root) is { } link) return link;
        using FileStream? held = PlayerLayout.TryLock(root);
        return held == null ? Busy(root) : null;
    }

    public static bool HasSettings(string root)
    {
        root = FullRoot(root);
        return Directory.Exists(root) &&
               Directory.EnumerateFileSystemEntries(root).Any(p => IsPlayers(root, Path.GetFileName(p)));
    }

    public static UninstallResult Remove(string root, bool removeSettings, UninstallEntry entry,
        StartMenuShortcut shortcut, string setupDirectory, Action<string> log)
    {
        root = FullRoot(root);
        if (LinkReason(root) is { } link) return new UninstallResult(link, [], [], HasSettings(root), null);
        FileStream? held = PlayerLayout.TryLock(root);
        if (held == null) return new UninstallResult(Busy(root), [], [], HasSettings(root), null);

        var left = new List<string>();
        var foreign = new List<string>();
        string versions = Path.Combine(root, VersionsFolder);
        // Setup cannot delete the folder it is running from; that one is removed after it exits.
        string setup = FullRoot(setupDirectory);
        string? pending = IsInside(setup, versions) ? setup : null;

        try
        {
            foreach (string path in Directory.EnumerateFileSystemEntries(root).Order().ToList())
            {
                string name = Path.GetFileName(path);
                if (name.Equals(LockFile, PathCase)) continue;
                if (IsSetups(root, name))
                    Delete(path, pending, log, left);
                else if (!IsPlayers(root, name))
                {
                    log("left " + path + ": not the setup's");
                    foreign.Add(path);
                }
                else if (removeSettings)
                    Delete(path, null, log, left);
                else
                    log("kept " + path + " (the player's)");
            }
        }
        finally
        {
            held.Dispose();
        }

        RemoveEntry(root, entry, log, left);
        // The install writes the shortcut only for the default root, so another root's uninstall
        // must not take it away from the default install.
        if (string.Equals(root, FullRoot(PlayerLayout.DefaultRoot), StringComparison.OrdinalIgnoreCase))
        {
            shortcut.Remove();
            if (File.Exists(shortcut.LinkPath)) left.Add(shortcut.LinkPath);
            else log("removed the Start-menu shortcut " + shortcut.LinkPath);
        }

        // The lock goes last, once released, so no other setup starts on a half-removed root.
        Delete(Path.Combine(root, LockFile), null, log, left);
        if (!Directory.EnumerateFileSystemEntries(root).Any())
            Delete(root, null, log, left);

        return new UninstallResult(null, left, foreign, HasSettings(root), pending);
    }

    public static Process? RemoveAfterExit(string pending, string root)
    {
        if (!OperatingSystem.IsWindows()) return null;
        pending = FullRoot(pending);
        root = FullRoot(root);
        int pid = Environment.ProcessId;

        // Up to about two minutes: while setup runs, wait a second; once it has exited, remove
        // the folder (retried until it is gone). Then each parent up to the root goes if empty.
        var command = $"(for /l %i in (1,1,120) do @if exist \"{pending}\" (tasklist /nh /fi \"PID eq {pid}\" 2>nul " +
                      $"| find \" {pid} \" >nul && ping -n 2 127.0.0.1 >nul || rmdir /s /q \"{pending}\" 2>nul))";
        string? dir = Path.GetDirectoryName(pending);
        while (dir != null && (IsInside(dir, root) || string.Equals(dir, root, PathCase)))
        {
            command += $" & rmdir \"{dir}\" 2>nul";
            dir = Path.GetDirectoryName(dir);
        }

        try
        {
            return Process.Start(new ProcessStartInfo("cmd.exe", "/d /s /c \"" + command + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetTempPath(),
            });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            return null;
        }
    }

    private static string? LinkReason(string root) =>
        Directory.Exists(root) && new DirectoryInfo(root).Attributes.HasFlag(FileAttributes.ReparsePoint)
            ? root + " is a link to another folder, and setup does not remove through links."
            : null;

    private static string Busy(string root) =>
        "Another setup is working on " + root + ". Close it, then try again.";

    /// <summary>
    /// What the setup puts in a root (the lock file aside), with what PlayerLayout's interrupted
    /// writes leave beside their files (.tmp, .new).
    /// </summary>
    private static bool IsSetups(string root, string name) =>
        new[]
        {
            VersionsFolder, "current.json", "current.json.tmp", SettingsFile + ".tmp",
            FrontDoor, FrontDoor + ".previous", FrontDoor + ".new",
            Path.GetFileName(PlayerLayout.CacheDirectory(root)),
            Path.GetFileName(UpdateHandoff.StagingRoot(root)),
        }.Any(n => n.Equals(name, PathCase));

    /// <summary>The player's own: settings, logs, screenshots and mods.</summary>
    private static bool IsPlayers(string root, string name) =>
        name.Equals(SettingsFile, PathCase) || name.EndsWith(".log", PathCase) ||
        name.Equals("Screenshots", PathCase) || name.Equals(Path.GetFileName(PlayerMods.Folder(root)), PathCase);

    private static bool IsInside(string path, string folder) =>
        path.StartsWith(folder + Path.DirectorySeparatorChar, PathCase);

    /// <summary>Deletes a file or folder, all but <paramref name="keep"/> when it lies inside.</summary>
    private static void Delete(string path, string? keep, Action<string> log, List<string> left)
    {
        try
        {
            if (keep != null && IsInside(keep, path))
            {
                foreach (string inner in Directory.EnumerateFileSystemEntries(path).ToList())
                {
                    if (string.Equals(inner, keep, PathCase)) log("kept " + keep + " until setup exits");
                    else Delete(inner, keep, log, left);
                }
                return;
            }

            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
            else if (File.Exists(path)) File.Delete(path);
            else return;
            log("removed " + path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log("could not remove " + path + ": " + ex.Message);
            left.Add(path);
        }
    }

    private static void RemoveEntry(string root, UninstallEntry entry, Action<string> log, List<string> left)
    {
        // Apps & features lives in the Windows registry; elsewhere there is no entry to remove.
        if (!OperatingSystem.IsWindows())
        {
            log("no registry here, so no Apps & features entry to remove");
            return;
        }

        try
        {
            entry.Remove(root);
            log("removed the Apps & features entry " + entry.Describe(root));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or SecurityException or ArgumentException)
        {
            log("could not remove the Apps & features entry: " + ex.Message);
            left.Add(entry.Describe(root));
        }
    }
}

/// <summary>
/// The install's Start-menu shortcut to the front door. Like UninstallEntry, an
/// environment variable can name another folder for it.
/// </summary>
public sealed class StartMenuShortcut
{
    /// <summary>An environment variable naming another folder to keep the shortcut in.</summary>
    public const string FolderVariable = "SOLTEDEX_START_MENU";

    private readonly string _folder;

    private StartMenuShortcut(string folder) => _folder = folder;

    public static StartMenuShortcut ForThisUser()
    {
        string? folder = Environment.GetEnvironmentVariable(FolderVariable);
        // An unset or blank variable falls back to the user's Start-menu programs.
        return new StartMenuShortcut(string.IsNullOrWhiteSpace(folder)
            ? Environment.GetFolderPath(Environment.SpecialFolder.Programs)
            : folder);
    }

    public string LinkPath => Path.Combine(_folder, "Mattekar.lnk");

    /// <summary>Null when written, else the reason it could not be, for a player to read.</summary>
    public string? TryWrite(string root)
    {
        // Windows writes .lnk files through its script host; without it there is no shortcut.
        Type? shell = Type.GetTypeFromProgID("WScript.Shell");
        if (shell == null) return "Windows Script Host is not available";
        root = Uninstaller.FullRoot(root);
        try
        {
            Directory.CreateDirectory(_folder);
            dynamic host = Activator.CreateInstance(shell)!;
            dynamic link = host.CreateShortcut(LinkPath);
            link.TargetPath = Path.Combine(root, "Mattekar.exe");
            link.WorkingDirectory = root;
            link.Save();
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or COMException)
        {
            return ex.Message;
        }
    }

    public void Remove()
    {
        // Best effort: a shortcut that stays behind is reported by the uninstall, not thrown.
        try { File.Delete(LinkPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
