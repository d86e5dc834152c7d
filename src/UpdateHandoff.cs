/*
 * Stages a candidate release's updater under root/updater/<version> and builds the command that
 * launches it. StageAsync fetches and parses updater.json, clears other staged versions, then
 * downloads the updater's files into the version folder and returns the resolved entry path.
 * StartInfo turns that path into a process launch carrying the version and root as separate
 * arguments. RemoveStaged is the shared cleanup, called during staging with the current version
 * kept, or with null to clear everything.
 */
namespace ACSetupWizard;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


public static class UpdateHandoff
{
    public const string ApplyUpdateOption = "--apply-update";
    public const string UpdaterFileName = "updater.json";
    const string StagingFolderName = "updater";


    public static string StagingRoot(string root)
        => Path.Combine(root, StagingFolderName);


    public static string StagingDirectory(string root, string version)
    {
        // Anything IsVersion rejects never becomes a folder name under the staging root.
        if (!PlayerRelease.IsVersion(version))
            throw new InvalidDataException("not a release version: " + version);

        return Path.Combine(StagingRoot(root), version);
    }


    // Fetches and verifies the candidate's own updater. The download's cap is the
    // updater's own commitment - the total size of its files.
    public static async Task<(string Entry, DownloadSummary Summary)>
    StageAsync(
        ChannelInstaller installer, Uri baseUri, ChannelPointer pointer,
        string root, InstallSeed? seed, CancellationToken ct)
    {
        var bytes = await installer.GetReleaseFileAsync(baseUri, pointer.Version,
                                                       UpdaterFileName, ct);
        var updater = PlayerRelease.ParseUpdater(bytes, pointer);
        var directory = StagingDirectory(root, pointer.Version);
        // Deletes every other staged version folder but keeps this version's own folder.
        RemoveStaged(root, pointer.Version);

        // The size budget is the sum of the updater's file sizes, for example files of 3 and 5
        // bytes give 8.
        var release = new PlayerReleaseManifest(
                                pointer.Version, "",      // the hash belongs to the pointer
                                pointer.Rehearsal, SizeBytes: updater.Files.Sum(file => file.Size),
                                Files: updater.Files);
        var plan    = new ReleasePlan(baseUri, pointer, release, bytes);
        // At most 64 files download in parallel into the version folder.
        var summary = await installer.DownloadAsync(plan, directory,
                                                    maxParallelFiles: 64,
                                                    ct, seed);
        return (ChannelInstaller.TargetPath(directory, updater.Entry), summary);
    }


    // ArgumentList rather than Arguments, so a manual root can never split apart.
    public static ProcessStartInfo StartInfo(
        string entry, string root, string version, bool auto)
    {
        var info = new ProcessStartInfo(entry)
                       { UseShellExecute    = false,
                         WorkingDirectory   = Path.GetDirectoryName(entry) };
        // Yields, for example, entry --apply-update 1.2.3 --root <root> --auto, with --auto only
        // when requested.
        info.ArgumentList.Add(ApplyUpdateOption);
        info.ArgumentList.Add(version);
        info.ArgumentList.Add("--root");
        info.ArgumentList.Add(root);
        if (auto) info.ArgumentList.Add("--auto");
        return info;
    }


    // `keep` is one version's folder and nothing beyond it; null clears the lot.
    // Best‑effort, because no cleanup failure should stop the caller.
    public static void RemoveStaged(string root, string? keep = null)
    {
        var layout = StagingRoot(root);
        // Stops when the staging root is absent or is a reparse point, so recursive deletion never
        // runs through a junction or link.
        if (!Directory.Exists(layout)
            || new DirectoryInfo(layout).Attributes
                                        .HasFlag(FileAttributes.ReparsePoint))
        {
            return;
        }

        foreach (var directory in Directory.EnumerateDirectories(layout))
        {
            // The kept folder is matched by name, ignoring case.
            if (keep is not null
                && Path.GetFileName(directory).Equals(keep, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try   { Directory.Delete(directory, recursive: true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }


        // Only a full clear tries to remove the root itself, non-recursively, so it goes only if
        // empty; any leftover makes it fail silently.
        if (keep is null)
        {
            try   { Directory.Delete(layout, recursive: false); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
