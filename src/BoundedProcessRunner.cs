/*
 * Runs an external tool with both streams redirected, reading stdout and stderr into capped
 * strings while waiting for exit under a timeout linked to the caller's token. On expiry the whole
 * process tree is killed and a TimeoutException naming the label is thrown.
 */
using System.Diagnostics;
using System.Text;

namespace ACSetupWizard;

public sealed record BoundedProcessResult(int ExitCode, string StandardOutput, string StandardError);

/// <summary>Runs a tool with both streams captured up to a bound, and a time limit.</summary>
public static class BoundedProcessRunner
{
    public static async Task<BoundedProcessResult> RunAsync(
        ProcessStartInfo startInfo, int maxStdoutChars, int maxStderrChars, TimeSpan timeout,
        string label, CancellationToken cancellationToken)
    {
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;

        using var process = new Process { StartInfo = startInfo };
        process.Start();
        // Both reads start before the wait, so they drain the pipes while the process runs.
        var stdout = ReadBoundedAsync(process.StandardOutput, maxStdoutChars);
        var stderr = ReadBoundedAsync(process.StandardError, maxStderrChars);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(timeout);
        try
        {
            await process.WaitForExitAsync(limit.Token);
        }
        catch (OperationCanceledException)
        {
            // Kill throws InvalidOperationException when the process has already exited; that case
            // is ignored.
            try { process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
            // The caller's own cancellation wins over the timeout and surfaces as cancellation.
            cancellationToken.ThrowIfCancellationRequested();
            throw new TimeoutException($"{label} exceeded {timeout}");
        }
        return new BoundedProcessResult(process.ExitCode, await stdout, await stderr);
    }

    // Reads to the end so the tool never blocks on a full pipe, keeping only the first maxChars.
    private static async Task<string> ReadBoundedAsync(StreamReader reader, int maxChars)
    {
        var kept = new StringBuilder();
        var buffer = new char[8192];
        int read;
        while ((read = await reader.ReadAsync(buffer)) > 0)
            kept.Append(buffer, 0, Math.Min(read, Math.Max(0, maxChars - kept.Length)));
        return kept.ToString();
    }
}
