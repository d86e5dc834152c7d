/*
 * Stages and activates the world map for one release, and picks the Python that runs the release's
 * tools. StageMapAsync first recovers any interrupted activation, applies the release manifest
 * fallback to the options, stages the configured map/runtime pair, then activates it. Log lines
 * reach the window through the dispatcher. Every step shares one token, cancelled by the caller or
 * after two hours.
 */
using System.IO;
using System.Net.Http;

namespace ACSetupWizard;

// The world-map staging and the release's Python.
public partial class MainWindow
{
    /// <summary>
    /// Covers recovery, staging and activation together.
    /// </summary>
    private static readonly TimeSpan MapStageTimeout = TimeSpan.FromHours(2);

    /// <summary>
    /// Dispatcher.Invoke lets progress and log callbacks call this from any thread.
    /// </summary>
    private void LogOnUi(string line) => Dispatcher.Invoke(() => Log(line));

    private async Task StageMapAsync(
        string toolsDir, string gameDir, string releaseMapManifest, CancellationToken cancellationToken)
    {
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            bounded.CancelAfter(MapStageTimeout);
            string map = Path.Combine(toolsDir, MapStep, "map_pack.py");
            string python = ResolvePython(toolsDir);
            var validator = new MapPackProcessValidator(python, map);
            using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            var activator = new MapArtifactActivator(validator, InstalledRuntimeActivation.Instance);
            bool recovered = await activator.RecoverInterruptedAsync(gameDir, bounded.Token);
            if (recovered) LogOnUi("[wizard] map: recovered an interrupted activation transaction");
            // Runs before staging, so StageConfiguredAsync reads options that already carry the
            // fallback.
            MapArtifactSelector.ApplyReleaseManifestFallback(
                _opts, AppContext.BaseDirectory, releaseMapManifest);
            var setup = new MapArtifactSetup(
                http, MapSourceIdentityProcess.DeferredForToolsDirectory(toolsDir), validator);
            // Integer division drops partial megabytes: 5,767,168 of 10,485,760 bytes logs 5/10
            // MB.
            setup.Progress += (done, total, label) =>
                LogOnUi($"[wizard] map: {label} ({done / (1024 * 1024)}/{total / (1024 * 1024)} MB)");
            MapArtifactReady staged = await setup.StageConfiguredAsync(
                _opts, AppContext.BaseDirectory, DatBox.Text, gameDir, LogOnUi, bounded.Token);
            LogOnUi("[wizard] map: activating verified map/runtime pair");
            MapActivationResult activated = await activator.ActivateAsync(staged, gameDir, bounded.Token);
            string state = activated.Changed ? "activated" : "already active";
            LogOnUi($"[wizard] map: {state} at {Path.GetDirectoryName(activated.ActivePackPath)}");
            // Avoids logging recovery twice when the earlier call already reported it.
            if (activated.RecoveredInterruptedTransaction && !recovered)
                LogOnUi("[wizard] map: recovered an interrupted activation transaction");
            if (activated.RecoveryCleanupPending)
                LogOnUi("[wizard] map: activation committed; last-known-good cleanup will retry");
        }
        catch (OperationCanceledException)
            when (!cancellationToken.IsCancellationRequested && bounded.IsCancellationRequested)
        {
            // Reached only when the two-hour limit fired and the caller did not cancel. The
            // caller's own cancellation goes to the general handler and is rethrown unchanged.
            var timeout = new TimeoutException(
                $"map staging exceeded {MapStageTimeout.TotalHours:N0} hours");
            LogOnUi("[wizard] map failed: " + timeout.Message);
            throw timeout;
        }
        catch (Exception e)
        {
            LogOnUi("[wizard] map failed: " + e.Message);
            throw;
        }
    }

    /// <summary>
    /// The release's own Python (<c>python\python.exe</c> beside its tools folder), else the
    /// <c>py</c> launcher.
    /// </summary>
    private static string ResolvePython(string toolsDir)
    {
        // Example: tools at C:\R\v\tools gives C:\R\v\python\python.exe. Without that file the
        // bare py launcher name is returned.
        string pyExe = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(toolsDir))!,
                                    "python", "python.exe");
        return File.Exists(pyExe) ? pyExe : "py";
    }
}
