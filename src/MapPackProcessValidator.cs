/*
 * Validates a staged map pack by running an external Python script as "script validate <pack>
 * --identity <identity>" through the bounded process runner, with a ten-minute limit. Exit code 0
 * passes. Exit 20 becomes InvalidDataException, which the failure policy maps to exit code 2, and
 * every other non-zero code becomes IOException, which maps to 1. The failure message carries up
 * to 64 Ki characters of the process output, stderr first.
 */
using System.Diagnostics;
using System.Text;

namespace ACSetupWizard;

/// <summary>Structural Python validator client with exact non-overlapping exit classes.</summary>
public sealed class MapPackProcessValidator : IMapPairValidator
{
    /// <summary>Definitive malformed/adversarial artifact verdict.</summary>
    public const int InvalidArtifactExitCode = 20;

    /// <summary>Retryable I/O, Python, or tool-availability failure.</summary>
    public const int TransientFailureExitCode = 21;

    /// <summary>Maximum wall-clock structural validation.</summary>
    public static readonly TimeSpan MaximumValidationDuration = TimeSpan.FromMinutes(10);

    /// <summary>
    /// This is the cap passed for each captured stream and also the length of the tail kept in
    /// failure messages.
    /// </summary>
    private const int MaximumDiagnosticCharacters = 64 * 1024;
    private readonly string _pythonExecutable;
    private readonly string _validatorScript;

    /// <summary>Creates a validator using the supplied fixed Python command/file.</summary>
    public MapPackProcessValidator(string pythonExecutable, string validatorScript)
    {
        // Only the script path is made absolute here, against the current directory at
        // construction. A bare executable name such as python is left for process start to look
        // up.
        _pythonExecutable = pythonExecutable;
        _validatorScript = Path.GetFullPath(validatorScript);
    }

    /// <inheritdoc />
    public async Task ValidateAsync(
        string packPath, string identityPath, CancellationToken cancellationToken)
    {
        // Only a fully qualified interpreter path can be checked in advance; bare names fail
        // later, when the process starts.
        if (Path.IsPathFullyQualified(_pythonExecutable) && !File.Exists(_pythonExecutable))
            throw new FileNotFoundException("map validator Python executable was not found", _pythonExecutable);
        if (!File.Exists(_validatorScript))
            throw new FileNotFoundException("map validator script was not found", _validatorScript);

        ProcessStartInfo process = new()
        {
            FileName = _pythonExecutable,
            WorkingDirectory = Path.GetDirectoryName(_validatorScript),
        };
        // ArgumentList passes each argument separately, so paths with spaces need no quoting.
        process.ArgumentList.Add(_validatorScript);
        process.ArgumentList.Add("validate");
        process.ArgumentList.Add(Path.GetFullPath(packPath));
        process.ArgumentList.Add("--identity");
        process.ArgumentList.Add(Path.GetFullPath(identityPath));
        BoundedProcessResult result = await BoundedProcessRunner.RunAsync(
            process, MaximumDiagnosticCharacters, MaximumDiagnosticCharacters,
            MaximumValidationDuration, "map pack validation", cancellationToken);
        if (result.ExitCode == 0) return;

        string tail = DiagnosticTail(result.StandardOutput, result.StandardError);
        string message = "map pack validator failed" + (tail.Length == 0 ? "" : ": " + tail);
        // Any other non-zero code, including the transient code 21 and unexpected codes, is
        // reported as IOException.
        if (result.ExitCode == InvalidArtifactExitCode)
            throw new InvalidDataException(message);
        throw new IOException(message);
    }

    /// <summary>
    /// Stderr comes first and stdout follows on a new line, and only the last 65,536 characters are
    /// kept. For example, 70,000 combined characters keep characters 4,464 onward.
    /// </summary>
    private static string DiagnosticTail(string standardOutput, string standardError)
    {
        StringBuilder builder = new();
        if (!string.IsNullOrWhiteSpace(standardError))
            builder.Append(standardError.Trim());
        if (!string.IsNullOrWhiteSpace(standardOutput))
        {
            if (builder.Length > 0) builder.AppendLine();
            builder.Append(standardOutput.Trim());
        }
        return builder.Length <= MaximumDiagnosticCharacters
            ? builder.ToString()
            : builder.ToString(builder.Length - MaximumDiagnosticCharacters, MaximumDiagnosticCharacters);
    }
}
