/*
 * Obtains the retail source identity by running an external tool as "<prefix arguments> --dat
 * <full path> map-source-identity". Stdout, capped at 1 Mi characters, is parsed as a strict
 * observation; stderr is capped at 64 Ki, and the run is limited to 30 minutes. An observation is
 * accepted only with the exact schema, a lowercase SHA-256 hex digest, and object-valued basis and
 * world. ForToolsDirectory picks the tool from the tools directory's parent, and the deferred
 * provider postpones that lookup until the first computation.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ACSetupWizard;

/// <summary>Strict source-identity observation emitted by the native datpipe tool.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class MapSourceObservation
{
    /// <summary>Exact observation contract.</summary>
    [JsonPropertyName("schema")]
    public string Schema { get; set; } = "";

    /// <summary>Retail configuration basis of the observation.</summary>
    [JsonPropertyName("basis")]
    public JsonElement Basis { get; set; }

    /// <summary>World records covered by the observation.</summary>
    [JsonPropertyName("world")]
    public JsonElement World { get; set; }

    /// <summary>SHA-256 source identity.</summary>
    [JsonPropertyName("sourceIdentitySha256")]
    public string SourceIdentitySha256 { get; set; } = "";
}

/// <summary>Runs the datpipe implementation with a timeout and bounded stdout/stderr.</summary>
public sealed class MapSourceIdentityProcess : IMapSourceIdentityProvider
{
    /// <summary>Exact schema emitted by <c>datpipe map-source-identity</c>.</summary>
    public const string ObservationSchema = "soltedex.map-source-observation.v1";

    /// <summary>Maximum wall-clock source identity computation.</summary>
    public static readonly TimeSpan MaximumDuration = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Stdout carries the JSON observation and gets the larger cap; stderr is only used for
    /// diagnostics.
    /// </summary>
    private const int MaximumObservationCharacters = 1024 * 1024;
    private const int MaximumDiagnosticCharacters = 64 * 1024;

    private readonly string _executable;
    private readonly IReadOnlyList<string> _prefixArguments;
    private readonly string _workingDirectory;

    /// <summary>Explicit process command, useful for hermetic streaming tests.</summary>
    public MapSourceIdentityProcess(
        string executable, IReadOnlyList<string> prefixArguments, string workingDirectory)
    {
        _executable = executable;
        _prefixArguments = prefixArguments;
        // The working directory is fixed as an absolute path when the process is constructed.
        _workingDirectory = Path.GetFullPath(workingDirectory);
    }

    /// <summary>
    /// Prefers the shipped datpipe.exe, then a Release build, and keeps a source-tree
    /// dotnet fallback for repository smoke runs.
    /// </summary>
    public static MapSourceIdentityProcess ForToolsDirectory(string toolsDirectory)
    {
        // Tools are looked up beside the tools directory, not inside it. For C:\app\tools the
        // first candidate is C:\app\datpipe\datpipe.exe.
        string root = Path.GetDirectoryName(Path.GetFullPath(toolsDirectory))
            ?? throw new InvalidDataException("tools directory has no parent");
        string shippedSingleFile = Path.Combine(root, "datpipe", "datpipe.exe");
        if (File.Exists(shippedSingleFile))
            return new MapSourceIdentityProcess(shippedSingleFile, [], root);

        string built = Path.Combine(root, "datpipe", "bin", "Release", "net10.0-windows", "datpipe.exe");
        if (File.Exists(built))
            return new MapSourceIdentityProcess(built, [], root);

        string project = Path.Combine(root, "datpipe", "datpipe.csproj");
        if (!File.Exists(project))
            throw new FileNotFoundException("map source identity tool was not found", shippedSingleFile);
        // --no-build requires the project to be built already, and arguments after "--" go to the
        // tool rather than to dotnet.
        return new MapSourceIdentityProcess("dotnet",
            ["run", "--project", project, "-c", "Release", "--no-build", "--"], root);
    }

    /// <summary>
    /// Defers default tool-path resolution until observation time.
    /// </summary>
    public static IMapSourceIdentityProvider DeferredForToolsDirectory(string toolsDirectory) =>
        new DeferredToolsProvider(toolsDirectory);

    /// <inheritdoc />
    public async Task<MapSourceObservation> ComputeAsync(
        string datDirectory, CancellationToken cancellationToken)
    {
        // Bare commands such as dotnet cannot be checked here and fail only when the process
        // starts.
        if (Path.IsPathFullyQualified(_executable) && !File.Exists(_executable))
            throw new FileNotFoundException("map source identity executable was not found", _executable);
        ProcessStartInfo process = new()
        {
            FileName = _executable,
            WorkingDirectory = _workingDirectory,
        };
        // Prefix arguments come first, so in the dotnet fallback "--dat" follows "--" and reaches
        // the tool.
        foreach (string prefix in _prefixArguments) process.ArgumentList.Add(prefix);
        process.ArgumentList.Add("--dat");
        process.ArgumentList.Add(Path.GetFullPath(datDirectory));
        process.ArgumentList.Add("map-source-identity");

        BoundedProcessResult result = await BoundedProcessRunner.RunAsync(
            process, MaximumObservationCharacters, MaximumDiagnosticCharacters,
            MaximumDuration, "map source identity", cancellationToken);
        if (result.ExitCode != 0)
        {
            // Stderr is preferred for the failure text; stdout is used only when stderr is blank.
            string diagnostic = string.IsNullOrWhiteSpace(result.StandardError)
                ? result.StandardOutput.Trim() : result.StandardError.Trim();
            throw new IOException("map source identity failed" + (diagnostic.Length == 0
                ? "" : ": " + diagnostic));
        }

        MapSourceObservation? observation;
        try
        {
            // The whole of stdout must be one JSON document. Empty output raises JsonException,
            // which is rewrapped as InvalidDataException.
            observation = JsonSerializer.Deserialize<MapSourceObservation>(result.StandardOutput,
                new JsonSerializerOptions
                {
                    MaxDepth = 32,
                    UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
                });
        }
        catch (JsonException error)
        {
            throw new InvalidDataException("map source identity returned malformed JSON", error);
        }

        if (observation is null)
            throw new InvalidDataException("map source identity returned null JSON");
        // A missing basis or world leaves a default JsonElement whose ValueKind is Undefined, so
        // an absent member is rejected like a non-object one.
        if (observation.Schema != ObservationSchema || !IsSha256(observation.SourceIdentitySha256) ||
            observation.Basis.ValueKind != JsonValueKind.Object ||
            observation.World.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("map source identity returned an invalid observation");
        return observation;
    }

    /// <summary>
    /// Only lowercase hex is accepted. A 64-character digest containing "A" fails, as does any
    /// length other than 64.
    /// </summary>
    internal static bool IsSha256(string value) => value.Length == 64 && value.All(character =>
        (character >= '0' && character <= '9') || (character >= 'a' && character <= 'f'));

    /// <summary>
    /// Lets a provider be built before the tools exist; a missing tool surfaces as
    /// FileNotFoundException on the first ComputeAsync call rather than at construction.
    /// </summary>
    private sealed class DeferredToolsProvider(string toolsDirectory) : IMapSourceIdentityProvider
    {
        private readonly string _toolsDirectory = Path.GetFullPath(toolsDirectory);
        private MapSourceIdentityProcess? _process;

        public Task<MapSourceObservation> ComputeAsync(
            string datDirectory, CancellationToken cancellationToken)
        {
            // The resolved process is cached after the first call, so later computations reuse the
            // same tool choice even if files change on disk.
            _process ??= MapSourceIdentityProcess.ForToolsDirectory(_toolsDirectory);
            return _process.ComputeAsync(datDirectory, cancellationToken);
        }
    }
}
