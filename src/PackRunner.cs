/*
 * Runs a Python content-pack processor as a child process and turns its output into events.
 * RunInPlaceAsync builds the command line, redirects stdout and stderr, and feeds every line
 * through OnLine. OnLine raises Line for each line and Marker when a line matches the step-marker
 * format. The running process is kept in a field so that Kill, tied to the cancellation token, can
 * end it together with its child processes.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace ACSetupWizard;

/// <summary>One [ACPACK] marker from the processor's pack log.</summary>
public sealed record PackMark(int Phase, int Total, string Step, string Status, double Elapsed);

/// <summary>
/// Spawns the cookless processor (rendition/cookless_content_pack_v1.py) with
/// --in-place and the Cache path. Pack-phase timing rides the stdout/stderr step markers.
/// </summary>
public sealed class PackRunner {
    /// <summary>
    /// A line such as "[ACPACK] phase=2/4 step=export status=ok elapsed=180" becomes PackMark(2, 4,
    /// "export", "ok", 180). Elapsed matches whole seconds only, and any text after it is ignored.
    /// </summary>
    private static readonly Regex MarkRx = new(@"^\[ACPACK\] phase=(\d+)/(\d+) step=(\S+) status=(start|ok|fail) elapsed=(\d+)", RegexOptions.Compiled);

    /// <summary>Expected cookless wall times (seconds) per step.</summary>
    public static readonly IReadOnlyDictionary<string, double> CooklessExpectedSeconds = new Dictionary<string, double> {
        ["validate"] = 5, ["base"] = 15, ["export"] = 210, ["place"] = 25,
    };

    Process? _proc;
    public event Action<PackMark>? Marker;
    public event Action<string>? Line;

    public static string ProcessorScript(string toolsDir) => Path.Combine(Path.GetFullPath(toolsDir), "rendition", "cookless_content_pack_v1.py");

    public async Task<int> RunInPlaceAsync(string pythonExe, string toolsDir, string datDir, string cacheDir, CancellationToken ct) {
        toolsDir = Path.GetFullPath(toolsDir);
        var psi = new ProcessStartInfo {
            FileName = pythonExe, WorkingDirectory = Path.GetDirectoryName(toolsDir) ?? toolsDir,
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            CreateNoWindow = true,
        };
        psi.ArgumentList.Add(ProcessorScript(toolsDir));
        psi.ArgumentList.Add("--dat"); psi.ArgumentList.Add(datDir);
        psi.ArgumentList.Add("--in-place");
        psi.ArgumentList.Add("--cache"); psi.ArgumentList.Add(cacheDir);
        // Python writes each print at once instead of at buffer flush, so markers arrive while the
        // step runs.
        psi.Environment["PYTHONUNBUFFERED"] = "1";

        using var proc = _proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
        // Both streams share OnLine, so handlers run on the reader threads, not on the caller's.
        _proc.OutputDataReceived += (_, a) => { if (a.Data != null) OnLine(a.Data); };
        _proc.ErrorDataReceived += (_, a) => { if (a.Data != null) OnLine(a.Data); };
        _proc.Start();
        _proc.BeginOutputReadLine();
        _proc.BeginErrorReadLine();
        using var reg = ct.Register(Kill);
        await _proc.WaitForExitAsync(CancellationToken.None);
        // The parameterless wait also waits for the redirected streams to drain, so every line is
        // raised before the exit line.
        _proc.WaitForExit();
        // A cancelled run reports -1 whatever code the killed process left.
        int code = ct.IsCancellationRequested ? -1 : _proc.ExitCode;
        Line?.Invoke($"[wizard] processor exit: {code}");
        return code;
    }

    void OnLine(string line) {
        Line?.Invoke(line);
        var m = MarkRx.Match(line);
        if (m.Success)
            Marker?.Invoke(new PackMark(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value),
                m.Groups[3].Value, m.Groups[4].Value, double.Parse(m.Groups[5].Value)));
    }

    public void Kill() {
        try {
            if (_proc is { HasExited: false }) {
                // Uses Windows taskkill: /T ends the whole process tree and /F forces it. The wait
                // is capped at ten seconds.
                var psi = new ProcessStartInfo { FileName = "taskkill", Arguments = $"/PID {_proc.Id} /T /F", UseShellExecute = false, CreateNoWindow = true };
                using var taskkill = Process.Start(psi);
                taskkill?.WaitForExit(10000);
            }
        } catch (Exception) { }
    }
}
