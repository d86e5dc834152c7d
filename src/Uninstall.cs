using System;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ACSetupWizard;

/// <summary>
/// Taking Soltedex off the machine. Windows runs this when the player uses
/// Apps & features; the same command with --quiet removes it silently.
///
/// It refuses, with a reason, when the install cannot be trusted. What setup
/// is itself still running from is handed to another process, which removes
/// it once setup has exited.
/// </summary>
public static class UninstallCommand
{
    public const int Removed = 0;
    public const int PartlyRemoved = 1;
    public const int Refused = 2;
    public const int Cancelled = 3;

    public const string LogFileName = "SoltedexUninstall.log";

    /// <summary>
    /// The method is async void, so every failure has to be caught here. In every case the
    /// application shuts down with the resulting exit code.
    /// </summary>
    public static async void Run(StartOptions options)
    {
        StreamWriter? log = null;
        try
        {
            // The log is overwritten on each run, and AutoFlush keeps it complete even if the
            // process ends abruptly.
            log = new StreamWriter(Path.Combine(Path.GetTempPath(), LogFileName), false) { AutoFlush = true };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // No log is still an uninstall.
        }

        void Log(string line)
        {
            // A failed write to the log never stops the uninstall.
            try { log?.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}"); }
            catch (IOException) { }
        }

        int exitCode;
        try
        {
            exitCode = await RunAsync(options, Log);
        }
        catch (Exception ex)
        {
            Log($"uninstall failed: {ex}");
            if (!options.Quiet)
                CodexDialog.Message("Uninstall Soltedex", "Soltedex was not removed",
                    ex.Message + " The details are in " + LogPath + ".").ShowDialog();
            exitCode = Refused;   // "was not removed", as a refusal reports it
        }

        Log($"exit {exitCode}");
        // The log is closed before shutdown so its last line reaches the disk.
        log?.Dispose();
        Application.Current.Shutdown(exitCode);
    }

    private static string LogPath =>
        Path.Combine(Path.GetTempPath(), LogFileName);

    private static async Task<int> RunAsync(StartOptions options, Action<string> log)
    {
        string root = Uninstaller.FullRoot(
            options.Root
            ?? PlayerLayout.RootOfVersionSetup(AppContext.BaseDirectory)
            ?? PlayerLayout.DefaultRoot);

        // Setup must not hold a working directory it is about to delete.
        Environment.CurrentDirectory = Path.GetTempPath();

        var entry = UninstallEntry.ForThisUser();
        log($"uninstalling Soltedex from {root} ({(options.Quiet ? "quiet" : "interactive")})");

        if (!Uninstaller.IsInstall(root))
        {
            // A stale entry is removed even when nothing is installed, so Apps & features stops
            // listing an install that is gone.
            entry.Remove(root);
            log("nothing is installed there");
            if (!options.Quiet)
                CodexDialog.Message("Uninstall Soltedex", "Soltedex is not installed",
                    "There is no Soltedex install in " + root + ", so there is nothing to remove.").ShowDialog();
            return Removed;
        }

        string? refusal = Uninstaller.WhyNot(root);
        if (refusal != null)
            return Refuse(refusal, options, log);

        bool removeSettings = options.RemoveSettings;
        if (!options.Quiet)
        {
            var prompt = new UninstallPrompt(root, Uninstaller.HasSettings(root));
            prompt.ShowDialog();
            // Any outcome other than "remove", including closing the prompt, counts as a cancel.
            if (prompt.Choice != "remove")
            {
                log("cancelled");
                return Cancelled;
            }

            // In an interactive run the player's checkbox replaces the --remove-settings option.
            removeSettings = prompt.RemoveSettings;
        }

        log(removeSettings ? "removing the player's settings too" : "keeping the player's settings");

        // Removing the downloaded pieces can take a while, and nothing on the
        // machine says so until it is finished. A quiet uninstall is run by
        // another setup and has nobody to show one to.
        UninstallProgress? progress = options.Quiet ? null : new UninstallProgress();
        progress?.Show();
        UninstallResult result;
        try
        {
            // The removal runs off the UI thread so the progress window keeps drawing. Finish runs
            // even if Remove throws, so the window never stays stuck open.
            result = await Task.Run(() => Uninstaller.Remove(root, removeSettings, entry,
                StartMenuShortcut.ForThisUser(), AppContext.BaseDirectory, log));
        }
        finally
        {
            progress?.Finish();
        }

        if (result.Refusal != null)
            return Refuse(result.Refusal, options, log);

        var left = new List<string>(result.Left);

        // Arrange that the last things are removed once setup has let go of
        // them. Setup is running from one of those very files.
        if (result.Pending != null)
        {
            using Process? deferred = Uninstaller.RemoveAfterExit(result.Pending, root);
            log(deferred == null
                ? "could not schedule the removal of " + result.Pending
                : result.Pending + " is removed once setup exits");
            // A file that could not be scheduled for removal after exit is reported as left
            // behind, so the exit code becomes PartlyRemoved.
            if (deferred == null)
                left.Add(result.Pending);
        }

        if (!options.Quiet)
            ResultDialog(root, left, result.Foreign, result.SettingsKept).ShowDialog();

        // Files that are not Soltedex's do not count against a clean uninstall; only what could not
        // be removed does.
        return left.Count == 0 ? Removed : PartlyRemoved;
    }

    private static int Refuse(string why, StartOptions options, Action<string> log)
    {
        log("refused: " + why);
        if (!options.Quiet)
            CodexDialog.Message("Uninstall Soltedex", "Soltedex was not removed", why).ShowDialog();
        return Refused;
    }

    internal static CodexDialog ResultDialog(string root, IReadOnlyList<string> left,
        IReadOnlyList<string> foreign, bool settingsKept)
    {
        string kept = settingsKept
            ? " Your settings, logs and screenshots are still in " + root + ", for a later install; delete that folder to remove them too."
            : "";
        string other = foreign.Count == 0
            ? ""
            : $" What is not Soltedex's was left in {root}: {Describe(foreign.Select(Path.GetFileName).OfType<string>().ToList())}.";

        return left.Count == 0
            ? CodexDialog.Message("Uninstall Soltedex", "Soltedex was removed",
                "Soltedex is no longer installed. Your Asheron's Call install was not touched." + kept + other)
            : CodexDialog.Message("Uninstall Soltedex", "Some files are still there", "Soltedex was removed, but these could not be: " +
                  Describe(left) + ". Something may still have them open; restart Windows and delete them by hand." +
                  " The details are in " + LogPath + "." + kept + other);
    }

    /// <summary>
    /// Only the first three paths are named. For example, five paths read "a, b, c and 2 more".
    /// </summary>
    private static string Describe(IReadOnlyList<string> paths) =>
        string.Join(", ", paths.Take(3)) + (paths.Count > 3 ? $" and {paths.Count - 3:N0} more" : "");
}

/// <summary>
/// The choice that gives an uninstall a way to back out, and that asks
/// whether the player's settings go too.
/// </summary>
public sealed class UninstallPrompt : CodexDialog
{
    private readonly CheckBox _removeSettings;

    public UninstallPrompt(string root, bool hasSettings) : base(
        "Uninstall Soltedex",
        "Remove Soltedex?",
        "This removes Soltedex from " + root + ". Your Asheron's Call install is not touched.", 480)
    {
        _removeSettings = new CheckBox
        {
            Content = "Also remove my settings, logs and screenshots",
            Margin = new Thickness(0, 0, 0, 12),
            Visibility = hasSettings ? Visibility.Visible : Visibility.Collapsed,
        };
        AddContent(_removeSettings);
        AddChoice("Remove", "remove", primary: true);
        AddChoice("Cancel", "cancel", primary: false);
    }

    public bool RemoveSettings => _removeSettings.IsChecked == true;
}

/// <summary>
/// The window that stands while an uninstall takes its time, so that a
/// removal that runs for long does not look frozen. It cannot be closed until
/// the removal has finished. A quiet uninstall has nobody to show this to.
/// </summary>
public sealed class UninstallProgress : CodexDialog
{
    private bool _finished;

    public UninstallProgress() : base(
        "Uninstall Soltedex",
        "Removing Soltedex",
        "This can take a minute.", 480)
    {
        AddContent(new ProgressBar { IsIndeterminate = true, Height = 8 });
    }

    public void Finish()
    {
        _finished = true;
        Close();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Closing is refused until Finish has run, so the player cannot dismiss the window while
        // the removal is still going.
        e.Cancel = !_finished;
        base.OnClosing(e);
    }
}

/// <summary>
/// Soltedex's page in the place Windows keeps installed programs. It is what
/// makes the uninstall reachable from Apps & features.
/// </summary>
public sealed class UninstallEntry
{
    /// <summary>Under HKEY_CURRENT_USER, where Windows lists a user's installed programs.</summary>
    public const string WindowsParent = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>An environment variable naming another key under HKEY_CURRENT_USER to use instead.</summary>
    public const string ParentVariable = "SOLTEDEX_UNINSTALL_REGISTRY";

    private const string DefaultKeyName = "Soltedex";

    private readonly string _parent;

    /// <param name="parent">A key path under HKEY_CURRENT_USER.</param>
    public UninstallEntry(string parent)
    {
        // A path that names a hive or contains a colon is rejected, because the entry is always
        // opened under HKEY_CURRENT_USER and such a path would name a key there by mistake.
        // Surrounding spaces and backslashes are trimmed before the check.
        string trimmed = parent.Trim().Trim('\\');
        if (trimmed.Length == 0 || trimmed.Contains(':') ||
            trimmed.StartsWith("HKEY", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("not a key path under HKEY_CURRENT_USER: " + parent,
                nameof(parent));
        _parent = trimmed;
    }

    public static UninstallEntry ForThisUser()
    {
        string? parent = Environment.GetEnvironmentVariable(ParentVariable);
        // An unset or blank variable falls back to the key Windows reads.
        return new UninstallEntry(string.IsNullOrWhiteSpace(parent) ? WindowsParent : parent);
    }

    /// <summary>
    /// The default install keeps the plain key. Any other install is keyed by
    /// a hash of its full path, so installs in different folders get entries
    /// of their own.
    /// </summary>
    public static string KeyName(string root)
    {
        // Only the default root keeps the plain key name. The comparison ignores case, because
        // Windows paths do.
        if (string.Equals(Uninstaller.FullRoot(root), Uninstaller.FullRoot(PlayerLayout.DefaultRoot),
                StringComparison.OrdinalIgnoreCase))
            return DefaultKeyName;

        // The full path is upper-cased before hashing so that two spellings of the same folder
        // that differ only in case share one entry. Only the first 4 bytes of the hash are kept,
        // giving 8 lowercase hex digits, so the key reads "Soltedex-" followed by 8 hex characters.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(Uninstaller.FullRoot(root).ToUpperInvariant()));
        return "Soltedex-" + Convert.ToHexString(hash, 0, 4).ToLowerInvariant();
    }

    private string KeyPath(string root) => _parent + "\\" + KeyName(root);

    public void Write(string root, string version, string setupPath, long estimatedBytes)
    {
        root = Uninstaller.FullRoot(root);
        bool isDefault = KeyName(root) == DefaultKeyName;
        string uninstall = Quote(setupPath) + " --uninstall --root " + Quote(root);

        using RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath(root), true)!;
        key.SetValue("DisplayName", isDefault ? DefaultKeyName : "Soltedex (" + root + ")");
        key.SetValue("DisplayVersion", version);
        key.SetValue("Publisher", DefaultKeyName);
        key.SetValue("InstallLocation", root);
        key.SetValue("DisplayIcon", Path.Combine(root, "Soltedex.exe"));
        key.SetValue("UninstallString", uninstall);
        key.SetValue("QuietUninstallString", uninstall + " --quiet");
        // Windows reads EstimatedSize as kilobytes in a DWORD, so the byte count is divided by
        // 1024 and clamped to fit. For example, 5,242,880 bytes is written as 5120.
        key.SetValue("EstimatedSize", (int)Math.Clamp(estimatedBytes / 1024, 0L, int.MaxValue), RegistryValueKind.DWord);
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // InstallDate is written only on the first registration, so later updates keep the
        // original date.
        if (key.GetValue("InstallDate") == null)
            key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
    }

    public object? Read(string root, string name)
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath(root));
        return key?.GetValue(name);
    }

    public string Describe(string root) => @"HKEY_CURRENT_USER\" + KeyPath(root);

    public void Remove(string root) =>
        Registry.CurrentUser.DeleteSubKeyTree(KeyPath(root), throwOnMissingSubKey: false);

    /// <summary>
    /// A trailing backslash is doubled so that it does not escape the closing quote when Windows
    /// splits the command line. For example, C:\Games\ is written as "C:\Games\\".
    /// </summary>
    private static string Quote(string argument) =>
        "\"" + (argument.EndsWith('\\') ? argument + "\\" : argument) + "\"";

    /// <summary>What is on disk under a root, in bytes, for the entry to report.</summary>
    public static long EstimateBytes(string root, long releaseBytes)
    {
        long cache = 0;
        string cacheDir = PlayerLayout.CacheDirectory(root);
        if (Directory.Exists(cacheDir))
        {
            // Reparse points are skipped so that linked folders outside the cache are not counted.
            // Inaccessible files are skipped rather than failing the estimate.
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = true,
                AttributesToSkip = FileAttributes.ReparsePoint,
                IgnoreInaccessible = true,
            };
            foreach (FileInfo f in new DirectoryInfo(cacheDir).EnumerateFiles("*", options))
                cache += f.Length;
        }

        return releaseBytes + cache;
    }

    /// <summary>
    /// Writes the entry for an installed version. Returns null when it was
    /// written, or the reason it could not be, for a player to read.
    /// </summary>
    public string? TryRegister(string root, string version, long releaseBytes)
    {
        try
        {
            // The uninstall command points at the setup inside the installed version's folder,
            // which is one of the files the uninstall removes last.
            string setup = Path.Combine(PlayerLayout.VersionDirectory(root, version), "setup", "SelvaNor.exe");
            Write(root, version, setup, EstimateBytes(root, releaseBytes));
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Security.SecurityException or ArgumentException)
        {
            return ex.Message;
        }
    }
}

/// <param name="Refusal">Why nothing was removed, for a player to read.</param>
/// <param name="Left">What could not be removed. Empty is a clean uninstall.</param>
/// <param name="Foreign">And what was left because it is not Soltedex's.</param>
/// <param name="SettingsKept">Whether the player's settings, logs and screenshots remain.</param>
/// <param name="Pending">
/// A program still running out of the install, to be removed once it has
/// exited, or null if nothing there needs it.
/// </param>
public sealed record UninstallResult(string? Refusal, IReadOnlyList<string> Left,
    IReadOnlyList<string> Foreign, bool SettingsKept, string? Pending)
{
    /// <summary>True when nothing was withheld and nothing is left behind.</summary>
    public bool Complete => Refusal == null && Left.Count == 0;
}
