/*
 * Turns a validated manifest into a verified pair of files: a map pack and its identity document,
 * each rebuilt from one or more volumes. Volumes are fetched over HTTP with resumable transfers,
 * or copied from an offline directory under fixed names. Each volume is checked for length and
 * SHA-256 before the volumes are joined into the two files. The identity document is then bound to
 * the manifest and the pair is passed to an IMapPairValidator. All work happens in a staging
 * directory under the install root, named after the pack hash and guarded by an exclusive lock
 * file, and every path step is checked for reparse points. A matching "ready" directory from an
 * earlier run is reused; otherwise the pair is built in a fresh incoming directory and renamed to
 * "ready" as the last step.
 */
#nullable enable
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ACSetupWizard;

/// <summary>
/// Downloads and verifies a published world-map artifact: the compressed .acmap
/// pack and its compressed content-identity document.
///
/// Every volume is checked individually against the manifest, downloads resume
/// a partial volume only with a strong ETag and a Range request, and every
/// transport failure is retried. The assembled pair is then untrusted until it
/// passes a machine-code checksum check and an atomic positional decode smoke —
/// strictly before it is offered to SetupEngine.
/// </summary>
public sealed class MapArtifactDownloader
{
    /// <summary>
    /// Compared ordinally in ValidateManifestCore, so any other schema string, including one that
    /// differs only in case, is rejected.
    /// </summary>
    public const string ManifestSchema = "soltedex.map-artifact-manifest.v1";
    public const string AssetId = "world-map";
    /// <summary>
    /// Together with the maximum below, this is the compiled format range 2..2, and a manifest
    /// range must sit inside it. For example, a manifest declaring 2..3 fails because 3 exceeds the
    /// maximum.
    /// </summary>
    public const int MinimumCompiledMapFormat = 2;
    public const int MaximumCompiledMapFormat = 2;
    /// <summary>
    /// Applied through ReadBoundedAsync to manifest bytes, whether they come from a file or a
    /// response body: 1,048,576 bytes.
    /// </summary>
    public const int MaximumManifestBytes = 1024 * 1024;
    /// <summary>
    /// Caps the pack and identity volume lists combined. It also bounds the index in
    /// OfflineVolumeFileName, so indexes 0..1023 always fit the six-digit name.
    /// </summary>
    public const int MaximumVolumeCount = 1024;
    /// <summary>
    /// Per-volume cap of 512 MiB. With the 1.5 GiB pack cap, a maximum-size pack needs at least
    /// three volumes, since 1610612736 / 536870912 = 3.
    /// </summary>
    public const long MaximumVolumeBytes = 512L * 1024L * 1024L;
    public const long MaximumPackBytes = 1610612736L;          // 1.5 GiB map pack cap
    /// <summary>
    /// Identity cap of 4 MiB. It is cast to int when the identity document is read into memory.
    /// </summary>
    public const long MaximumIdentityBytes = 4L * 1024 * 1024;
    public const int MaximumUrlCharacters = 2048;
    /// <summary>
    /// Number of tries per volume in DownloadVolumeAsync. The retry filters stop matching on the
    /// last try, so its transient errors propagate to the caller.
    /// </summary>
    public const int MaximumDownloadAttempts = 3;

    /// <summary>
    /// Layout used below: the active pair under installRoot/map/active, and staging under
    /// installRoot/map/staging/&lt;lowercase pack hash&gt;.
    /// </summary>
    public const string MapRootDirectoryName = "map";
    public const string ActiveDirectoryName = "active";
    public const string StagingDirectoryName = "staging";
    public const string PackFileName = "soltedex.acmap";
    public const string IdentityFileName = "soltedex.identity.json";
    public const string OfflineManifestFileName = "map-artifact-manifest.json";

    /// <summary>
    /// Buffer size for every file stream and copy in this class. It is also the threshold for
    /// flushing the download stream.
    /// </summary>
    private const int BufferBytes = 1024 * 1024;
    /// <summary>
    /// A resume-state file larger than this is treated as absent, which forces a cold download.
    /// </summary>
    private const int MaximumResumeStateBytes = 4096;

    /// <summary>
    /// Used for volume downloads only; LoadManifestAsync takes its own client as a parameter.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Maps a path to the free bytes on its volume; ReserveDiskAsync calls it with the staging
    /// root.
    /// </summary>
    private readonly Func<string, long> _availableFreeSpace;

    /// <summary>
    /// When availableFreeSpace is null, the default probe AvailableFreeSpace is used, which reads
    /// the drive holding the path. Any delegate can replace it.
    /// </summary>
    public MapArtifactDownloader(HttpClient http, Func<string, long>? availableFreeSpace = null)
    {
        _http = http;
        _availableFreeSpace = availableFreeSpace ?? AvailableFreeSpace;
    }

    /// <summary>Progress callback: downloaded bytes, total bytes, a short step label.</summary>
    public event Action<long, long, string>? Progress;

    /// <summary>Where the verified active map pair lives, when there is one.</summary>
    public static string ActivePackPath(string installRoot) =>
        Path.Combine(installRoot, MapRootDirectoryName, ActiveDirectoryName, PackFileName);

    /// <summary>Where the verified active identity document lives, when there is one.</summary>
    public static string ActiveIdentityPath(string installRoot) =>
        Path.Combine(installRoot, MapRootDirectoryName, ActiveDirectoryName, IdentityFileName);

    // ---------------------------------------------------------------------------
    // Manifest
    // ---------------------------------------------------------------------------

    /// <summary>Loads and strictly parses + validates a manifest from a local file path or an http(s) URL.</summary>
    public static async Task<MapArtifactManifest> LoadManifestAsync(
        string pathOrUrl, HttpClient http, CancellationToken cancellationToken)
    {
        byte[] bytes;
        // Only absolute http or https URIs go to the network. Any other string, including a
        // relative path, is opened as a local file.
        if (Uri.TryCreate(pathOrUrl, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            // Plain http is accepted only for loopback hosts; everything else must be https.
            RequireTrustworthyUrl(uri, "map manifest");
            // Headers-first completion lets the body be streamed through ReadBoundedAsync, so an
            // oversized body is cut off at the cap instead of being buffered whole.
            using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            // Checks the URL the response actually came from after redirects, not just the one
            // requested.
            RequireTrustworthyResponseUrl(response, uri, "map manifest");
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            bytes = await ReadBoundedAsync(stream, MaximumManifestBytes, "map manifest", cancellationToken);
        }
        else
        {
            await using var stream = File.OpenRead(pathOrUrl);
            bytes = await ReadBoundedAsync(stream, MaximumManifestBytes, "map manifest", cancellationToken);
        }

        // Strict parsing: property names must match in exact case, an unknown property throws
        // JsonException, and nesting deeper than 32 is rejected.
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = false,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            MaxDepth = 32
        };
        MapArtifactManifest manifest;
        try
        {
            // A JSON body of literal null deserializes to null and is turned into
            // InvalidDataException here.
            manifest = JsonSerializer.Deserialize<MapArtifactManifest>(bytes, options)
                ?? throw new InvalidDataException("empty map artifact manifest");
        }
        catch (JsonException exception)
        {
            // Wrapping the exception means a malformed manifest surfaces as InvalidDataException,
            // the same type every validation failure uses.
            throw new InvalidDataException("map artifact manifest JSON is invalid", exception);
        }

        // Validation runs only after parsing succeeds, so a returned manifest has already passed
        // every rule in ValidateManifestCore.
        ValidateManifest(manifest);
        return manifest;
    }

    /// <summary>Validates the manifest alone; throws InvalidDataException on anything suspect.</summary>
    public static void ValidateManifest(MapArtifactManifest manifest)
    {
        // The volume sums below use checked arithmetic. This wrapper turns their OverflowException
        // into InvalidDataException, so callers handle a single exception type.
        try
        {
            ValidateManifestCore(manifest);
        }
        catch (OverflowException exception)
        {
            throw new InvalidDataException("map artifact manifest arithmetic overflow", exception);
        }
    }

    private static void ValidateManifestCore(MapArtifactManifest manifest)
    {
        // Guards direct calls with a null manifest; the deserializing path has already rejected
        // null.
        if (manifest is null)
        {
            throw new InvalidDataException("map artifact manifest is null");
        }
        if (!string.Equals(manifest.Schema, ManifestSchema, StringComparison.Ordinal))
        {
            throw new InvalidDataException("unsupported map artifact manifest schema: " + manifest.Schema);
        }
        if (!string.Equals(manifest.AssetId, AssetId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("unsupported map artifact id: " + manifest.AssetId);
        }
        // Only the format is checked here. The value itself is later matched against the identity
        // document's source_identity.sha256 in ValidateIdentityBindingAsync.
        RequireSha256(manifest.SourceIdentitySha256, "source identity");
        // For example, a manifest range of 2..2 passes, 1..2 fails because 1 is below the compiled
        // minimum, and an inverted 3..2 fails the first test.
        if (manifest.MinimumMapFormat > manifest.MaximumMapFormat ||
            manifest.MinimumMapFormat < MinimumCompiledMapFormat ||
            manifest.MaximumMapFormat > MaximumCompiledMapFormat)
        {
            throw new InvalidDataException(
                $"map manifest format range {manifest.MinimumMapFormat}..{manifest.MaximumMapFormat} " +
                $"is outside the compiled range {MinimumCompiledMapFormat}..{MaximumCompiledMapFormat}");
        }
        // The pack and identity descriptors are checked by the same rules, each with its own byte
        // cap.
        ValidateFile(manifest.Pack, "pack", MaximumPackBytes);
        ValidateFile(manifest.Identity, "identity", MaximumIdentityBytes);

        // The sum is checked and covers both lists together. For example, 1000 pack volumes plus
        // 30 identity volumes makes 1030, which is rejected even though each list is under the
        // cap.
        var totalVolumes = checked(manifest.Pack.Volumes.Count + manifest.Identity.Volumes.Count);
        if (totalVolumes == 0 || totalVolumes > MaximumVolumeCount)
        {
            throw new InvalidDataException(
                $"map artifact volume count {totalVolumes} is outside 1..{MaximumVolumeCount}");
        }
    }

    private static void ValidateFile(MapArtifactFile file, string role, long maximumBytes)
    {
        if (file is null)
        {
            throw new InvalidDataException("map " + role + " descriptor is null");
        }
        // The declared length must be in 1..maximumBytes, so a zero-byte or negative file is
        // rejected before its volumes are examined.
        if (file.Bytes <= 0 || file.Bytes > maximumBytes)
        {
            throw new InvalidDataException(
                $"map {role} byte length {file.Bytes} is outside 1..{maximumBytes}");
        }
        RequireSha256(file.Sha256, "map " + role);
        if (file.Volumes is null || file.Volumes.Count == 0)
        {
            throw new InvalidDataException("map " + role + " lists no volumes");
        }

        // Running sum of volume lengths. The checked addition throws on overflow, and
        // ValidateManifest turns that into InvalidDataException.
        long aggregate = 0;
        foreach (var volume in file.Volumes)
        {
            if (volume is null)
            {
                throw new InvalidDataException("map " + role + " volume descriptor is null");
            }
            // Each volume must hold 1 byte to 512 MiB, which rules out empty volumes that would
            // add nothing to the assembled file.
            if (volume.Bytes <= 0 || volume.Bytes > MaximumVolumeBytes)
            {
                throw new InvalidDataException(
                    $"map {role} volume byte length {volume.Bytes} is outside 1..{MaximumVolumeBytes}");
            }
            aggregate = checked(aggregate + volume.Bytes);
            RequireSha256(volume.Sha256, "map " + role + " volume");
            // The URL must be non-empty, at most 2048 characters, and absolute; a relative URL
            // fails TryCreate with UriKind.Absolute.
            if (string.IsNullOrEmpty(volume.Url) || volume.Url.Length > MaximumUrlCharacters ||
                !Uri.TryCreate(volume.Url, UriKind.Absolute, out var url))
            {
                throw new InvalidDataException("map " + role + " volume URL is invalid");
            }
            // Each volume URL is held to the same https-or-loopback rule as the manifest URL.
            RequireTrustworthyUrl(url, "map " + role + " volume");
        }
        // The volumes must add up exactly to the file length. For example, volumes of 600 and 400
        // bytes against a declared 1001 are rejected.
        if (aggregate != file.Bytes)
        {
            throw new InvalidDataException(
                $"map {role} volumes total {aggregate} bytes but the file declares {file.Bytes}");
        }
    }

    // ---------------------------------------------------------------------------
    // Staging
    // ---------------------------------------------------------------------------

    /// <summary>
    /// Downloads every volume listed by <paramref name="manifest"/>, assembles, and
    /// fully verifies the pack pair. Returns the staged pair; <paramref name="installRoot"/>
    /// is left untouched until the caller performs the atomic finalization move.
    /// </summary>
    public async Task<MapArtifactStage> StageDownloadAsync(
        MapArtifactManifest manifest, string installRoot, IMapPairValidator validator,
        CancellationToken cancellationToken)
    {
        // The manifest is revalidated here because callers may build a MapArtifactManifest without
        // going through LoadManifestAsync.
        ValidateManifest(manifest);
        // Staging is keyed by the lowercase pack hash, so each distinct pack gets its own volume
        // cache and ready directory.
        var stagingRoot = StagingRoot(installRoot, manifest.Pack.Sha256);
        // Checking before creation rejects an existing link anywhere on the path. The second check
        // confirms that the directory now present is not itself a link.
        EnsureNoReparsePoints(installRoot, stagingRoot);
        Directory.CreateDirectory(stagingRoot);
        EnsureNoReparsePoints(installRoot, stagingRoot);

        // The exclusive lock file is held until the method returns. A second staging attempt for
        // the same pack hash fails while this one runs.
        await using var stagingLock = AcquireStagingLock(stagingRoot);

        // A verified ready pair from an earlier run is returned without downloading anything.
        var reusable = await TryUseReadyStageAsync(manifest, installRoot, validator, cancellationToken);
        if (reusable is not null)
        {
            return reusable;
        }

        var volumeRoot = Path.Combine(stagingRoot, "volumes");
        // The volume directory is rejected if it already exists as a link, before CreateDirectory
        // could reuse it.
        RejectReparsePoint(volumeRoot, "map artifact volume directory");
        Directory.CreateDirectory(volumeRoot);
        EnsureNoReparsePoints(installRoot, volumeRoot);
        // Free space is checked before any transfer starts, counting only volumes that are not
        // already cached.
        await ReserveDiskAsync(stagingRoot, volumeRoot, manifest, cancellationToken);

        // Each list keeps manifest order; that order later decides how the volumes are
        // concatenated.
        var packVolumes = await DownloadVolumesAsync("pack", manifest.Pack, volumeRoot, cancellationToken);
        var identityVolumes = await DownloadVolumesAsync("identity", manifest.Identity, volumeRoot, cancellationToken);

        return await BuildAndValidateStageAsync(
            manifest, installRoot, packVolumes, identityVolumes, validator, cancellationToken);
    }

    /// <summary>
    /// Stages a map artifact from a pre-downloaded offline directory. The four file
    /// slots are fixed by role and index; the manifest names stay internal.
    /// </summary>
    public async Task<MapArtifactStage> StageOfflineImportAsync(
        MapArtifactManifest manifest, string importRoot, string installRoot,
        IMapPairValidator validator, CancellationToken cancellationToken)
    {
        // Same preparation as StageDownloadAsync: revalidate, create the staging root with link
        // checks, take the lock, and try the ready pair.
        ValidateManifest(manifest);
        var stagingRoot = StagingRoot(installRoot, manifest.Pack.Sha256);
        EnsureNoReparsePoints(installRoot, stagingRoot);
        Directory.CreateDirectory(stagingRoot);
        EnsureNoReparsePoints(installRoot, stagingRoot);

        await using var stagingLock = AcquireStagingLock(stagingRoot);

        var reusable = await TryUseReadyStageAsync(manifest, installRoot, validator, cancellationToken);
        if (reusable is not null)
        {
            return reusable;
        }

        var volumeRoot = Path.Combine(stagingRoot, "volumes");
        RejectReparsePoint(volumeRoot, "map artifact volume directory");
        Directory.CreateDirectory(volumeRoot);
        EnsureNoReparsePoints(installRoot, volumeRoot);
        await ReserveDiskAsync(stagingRoot, volumeRoot, manifest, cancellationToken);

        // Sources are read from importRoot under the fixed OfflineVolumeFileName names; the
        // manifest's URLs are never used to locate offline files.
        var packVolumes = await ImportVolumesAsync("pack", manifest.Pack, importRoot, volumeRoot, cancellationToken);
        var identityVolumes = await ImportVolumesAsync("identity", manifest.Identity, importRoot, volumeRoot, cancellationToken);

        return await BuildAndValidateStageAsync(
            manifest, installRoot, packVolumes, identityVolumes, validator, cancellationToken);
    }

    /// <summary>
    /// The fixed on-disk name of a downloaded volume: <c>pack.volume.000000</c> or
    /// <c>identity.volume.000000</c>. The manifest never supplies these strings.
    /// </summary>
    public static string OfflineVolumeFileName(string role, int index)
    {
        // Role must be exactly "pack" or "identity", and index must be in 0..1023. Anything else
        // throws ArgumentOutOfRangeException, so manifest data never shapes a file name.
        if (role is not ("pack" or "identity") || index < 0 || index >= MaximumVolumeCount)
        {
            throw new ArgumentOutOfRangeException(nameof(role), "invalid map artifact volume role or index");
        }
        // For example, ("pack", 7) gives "pack.volume.000007". The invariant culture keeps the
        // digits ASCII.
        return role + ".volume." + index.ToString("D6", CultureInfo.InvariantCulture);
    }

    // ---------------------------------------------------------------------------
    // Volume download
    // ---------------------------------------------------------------------------

    private async Task<List<string>> DownloadVolumesAsync(
        string role, MapArtifactFile file, string volumeRoot, CancellationToken cancellationToken)
    {
        // Holds one path per manifest volume, in manifest order, whether the volume was cached or
        // freshly downloaded.
        var paths = new List<string>(file.Volumes.Count);
        for (var index = 0; index < file.Volumes.Count; index++)
        {
            var volume = file.Volumes[index];
            var completePath = Path.Combine(volumeRoot, OfflineVolumeFileName(role, index));
            // A cached volume path that is a link is rejected before it is hashed or overwritten.
            RejectReparsePoint(completePath, "cached map " + role + " volume");
            // The path is recorded before the cache check, so cached and downloaded volumes keep
            // the same positions.
            paths.Add(completePath);

            // A volume already on disk with the right length and hash is skipped, and progress
            // reports it as complete.
            if (await FileMatchesAsync(completePath, volume.Bytes, volume.Sha256, cancellationToken))
            {
                Progress?.Invoke(volume.Bytes, volume.Bytes, $"{role} volume {index + 1} of {file.Volumes.Count} (already downloaded)");
                continue;
            }

            // A wrong-length or wrong-hash file at the complete name is removed. A stale copy can
            // then never be taken for a finished volume.
            DeleteFileIfPresent(completePath);
            await DownloadVolumeAsync(role, index, file.Volumes.Count, volume, completePath, cancellationToken);
        }
        return paths;
    }

    private async Task DownloadVolumeAsync(
        string role, int index, int count, MapArtifactVolume volume, string completePath,
        CancellationToken cancellationToken)
    {
        // Sibling files: the bytes received so far, and a small JSON record of URL, size and
        // strong ETag that allows a later resume.
        var partialPath = completePath + ".partial";
        var statePath = completePath + ".resume.json";
        RejectReparsePoint(partialPath, "partial map " + role + " volume");
        RejectReparsePoint(statePath, "resume state for map " + role + " volume");

        // Each try resumes from the partial file when the resume state allows it. Otherwise it
        // starts from zero.
        for (var attempt = 1; attempt <= MaximumDownloadAttempts; attempt++)
        {
            try
            {
                await DownloadVolumeAttemptAsync(role, index, count, volume, partialPath, statePath, cancellationToken);

                // Length alone is not proof: the finished partial must also hash to the manifest
                // value before it is promoted.
                if (!await FileMatchesAsync(partialPath, volume.Bytes, volume.Sha256, cancellationToken))
                {
                    // The length proof passed but the volume bytes do not match their
                    // manifest hash: the range spliced the wrong ETag generation together,
                    // or the server moved. A resume cannot make it correct — restart cold.
                    DeleteFileIfPresent(partialPath);
                    DeleteFileIfPresent(statePath);
                    throw new InvalidDataException(
                        $"map {role} volume {index + 1} failed its length or SHA-256 check");
                }

                // Only a verified partial reaches the complete name, and its resume state is
                // removed afterwards.
                File.Move(partialPath, completePath, overwrite: true);
                DeleteFileIfPresent(statePath);
                return;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && attempt < MaximumDownloadAttempts)
            {
                // transient; retry below
            }
            catch (OperationCanceledException)
            {
                // On real cancellation, or a timeout on the final try, the partial is kept only
                // when resume state exists. Without that state, the next run could not resume from
                // it anyway.
                if (!File.Exists(statePath))
                {
                    DeleteFileIfPresent(partialPath);
                }
                throw;
            }
            catch (InvalidDataException)
            {
                // Data errors are not retried. Both the partial and its state are removed so that
                // no later try resumes from the bad bytes.
                DeleteFileIfPresent(partialPath);
                DeleteFileIfPresent(statePath);
                throw;
            }
            catch (HttpRequestException) when (attempt < MaximumDownloadAttempts)
            {
                // transient; retry below
            }
            catch (IOException) when (attempt < MaximumDownloadAttempts)
            {
                // transient; retry below
            }
            catch (ResumeRestartException) when (attempt < MaximumDownloadAttempts)
            {
                // A 416 or changed resource discarded the partial and resume state.
                // The next attempt starts cold.
            }
        }
        throw new IOException($"map {role} volume {index + 1} failed after {MaximumDownloadAttempts} attempts");
    }

    private async Task DownloadVolumeAttemptAsync(
        string role, int index, int count, MapArtifactVolume volume, string partialPath, string statePath,
        CancellationToken cancellationToken)
    {
        // Unreadable, oversized or malformed state comes back as null, which forces a cold start
        // below.
        var state = ReadResumeState(statePath);
        // The resume offset is the current length of the partial file, or 0 when there is none.
        long offset = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0;
        // For example, a 100-byte volume with a 40-byte partial, a matching URL and size, and a
        // strong stored ETag resumes at 40. A partial of 0 or 100 bytes, or any mismatch, starts
        // cold.
        var canResume = state is not null
            && string.Equals(state.Url, volume.Url, StringComparison.Ordinal)
            && state.Bytes == volume.Bytes
            && IsStrongEtag(state.StrongEtag)
            && offset > 0
            && offset < volume.Bytes;

        if (!canResume)
        {
            // Starting cold clears both files, so nothing from an earlier transfer can be appended
            // to.
            offset = 0;
            DeleteFileIfPresent(partialPath);
            DeleteFileIfPresent(statePath);
            state = null;
        }
        else
        {
            // The partial is copied and moved back over itself before the request; the copy must
            // still be exactly offset bytes long.
            await DetachPartialFileAsync(partialPath, offset, cancellationToken);
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, volume.Url);
        if (canResume)
        {
            // The request asks for bytes from the offset to the end. If-Range makes the server
            // send 206 only if the ETag still matches, and the full 200 body otherwise.
            request.Headers.Range = new RangeHeaderValue(offset, null);
            request.Headers.IfRange = new RangeConditionHeaderValue(state!.StrongEtag);
        }

        using var response = await _http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // The declared URL is the one RequireTrustworthyResponseUrl compares against to detect an
        // https-to-http redirect.
        var declaredUri = new Uri(volume.Url, UriKind.Absolute);
        RequireTrustworthyResponseUrl(response, declaredUri, "map " + role + " volume");

        // A 412 or 416 on a resume discards the partial and throws ResumeRestartException. The
        // retry loop then begins a cold attempt if tries remain.
        if (canResume &&
            response.StatusCode is HttpStatusCode.PreconditionFailed or HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            DeleteFileIfPresent(partialPath);
            DeleteFileIfPresent(statePath);
            throw new ResumeRestartException($"map {role} volume {index + 1} resume was refused; restarting");
        }

        bool appending;
        // A 206 is accepted only for a resume, and only after its Content-Range and ETag match the
        // stored values.
        if (canResume && response.StatusCode == HttpStatusCode.PartialContent)
        {
            ValidatePartialResponse(response, offset, volume.Bytes, state!.StrongEtag);
            appending = true;
        }
        else if (response.StatusCode == HttpStatusCode.OK)
        {
            // A 200 carries the whole volume, even for a resume request whose If-Range did not
            // match, so writing restarts at zero with both files cleared.
            appending = false;
            offset = 0;
            DeleteFileIfPresent(partialPath);
            DeleteFileIfPresent(statePath);
        }
        else
        {
            // Error statuses throw HttpRequestException, which is retried. Any other success
            // status, such as 204, or a 206 on a cold request, throws InvalidDataException, which
            // is not retried.
            response.EnsureSuccessStatusCode();
            throw new InvalidDataException(
                $"map {role} volume {index + 1} returned unexpected HTTP {(int)response.StatusCode}");
        }

        // For example, a 100-byte volume resumed at 40 must declare 60 bytes. A missing
        // Content-Length is allowed, and the read loop enforces the bound instead.
        var expectedRemaining = volume.Bytes - offset;
        if (response.Content.Headers.ContentLength is { } declaredLength && declaredLength != expectedRemaining)
        {
            throw new InvalidDataException(
                $"map {role} volume {index + 1} response length {declaredLength} " +
                $"does not match expected {expectedRemaining}");
        }

        // Append continues a resumed partial, while Create truncates for a cold start.
        var mode = appending ? FileMode.Append : FileMode.Create;
        await using var destination = new FileStream(
            partialPath, mode, FileAccess.Write, FileShare.None, BufferBytes,
            FileOptions.SequentialScan | FileOptions.Asynchronous);

        // State is written before the body is read, so an interrupted transfer can resume. A weak
        // or absent ETag removes the state, and the next try then starts cold.
        var strongEtag = StrongEtag(response.Headers.ETag);
        if (strongEtag is not null)
        {
            WriteResumeState(statePath, new ResumeState(volume.Url, volume.Bytes, strongEtag));
        }
        else
        {
            DeleteFileIfPresent(statePath);
        }

        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        var buffer = new byte[BufferBytes];
        // The count starts at the offset, so the overrun check and progress both measure the whole
        // volume, not just this response.
        var total = offset;
        long sinceReport = 0;
        long sinceDurableFlush = 0;
        while (true)
        {
            var read = await source.ReadAsync(buffer, cancellationToken);
            if (read == 0)
            {
                break;
            }
            total = checked(total + read);
            // A body longer than the declared size throws InvalidDataException, which deletes the
            // partial and its state without retrying.
            if (total > volume.Bytes)
            {
                throw new InvalidDataException($"map {role} volume {index + 1} exceeded its declared length");
            }
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            sinceReport += read;
            sinceDurableFlush += read;
            // Buffered bytes are pushed to the file after every 1 MiB or more of writes. The
            // partial's length then stays close to what was received if the process stops.
            if (sinceDurableFlush >= BufferBytes)
            {
                await destination.FlushAsync(cancellationToken);
                sinceDurableFlush = 0;
            }
            // Progress is reported every 8 MiB and once more when the volume is complete.
            if (sinceReport >= 8L * 1024 * 1024 || total == volume.Bytes)
            {
                sinceReport = 0;
                Progress?.Invoke(total, volume.Bytes, $"downloading {role} volume {index + 1} of {count}");
            }
        }

        // A short body throws IOException, which is retried. The partial and its state are kept,
        // so the next try can resume from the new length.
        if (total != volume.Bytes)
        {
            throw new IOException($"map {role} volume {index + 1} ended at {total} of {volume.Bytes} bytes");
        }
    }

    private static void ValidatePartialResponse(
        HttpResponseMessage response, long offset, long totalBytes, string expectedEtag)
    {
        // For example, offset 40 of a 100-byte volume requires the exact range "bytes 40-99/100",
        // and the response's strong ETag must equal the one stored.
        var contentRange = response.Content.Headers.ContentRange;
        var strongEtag = StrongEtag(response.Headers.ETag);
        if (contentRange is null
            || contentRange.Unit != "bytes"
            || contentRange.From != offset
            || contentRange.To != totalBytes - 1
            || contentRange.Length != totalBytes
            || strongEtag != expectedEtag)
        {
            throw new InvalidDataException("map volume resume response did not match its range and strong ETag");
        }
    }

    // ---------------------------------------------------------------------------
    // Offline import
    // ---------------------------------------------------------------------------

    private static async Task<List<string>> ImportVolumesAsync(
        string role, MapArtifactFile file, string importRoot, string volumeRoot,
        CancellationToken cancellationToken)
    {
        // Paths are returned in manifest order, pointing into the staging volume directory rather
        // than importRoot.
        var paths = new List<string>(file.Volumes.Count);
        for (var index = 0; index < file.Volumes.Count; index++)
        {
            var volume = file.Volumes[index];
            var fileName = OfflineVolumeFileName(role, index);
            var sourcePath = Path.Combine(importRoot, fileName);
            // The source must match its manifest length and hash before anything is copied. A
            // missing file fails the same way.
            if (!await FileMatchesAsync(sourcePath, volume.Bytes, volume.Sha256, cancellationToken))
            {
                throw new InvalidDataException(
                    $"offline map {role} volume {index + 1} failed its length or SHA-256 check");
            }

            var destinationPath = Path.Combine(volumeRoot, fileName);
            var temporaryPath = destinationPath + ".importing";
            // Both the destination and the temporary name are rejected if they are links, before
            // either is written.
            RejectReparsePoint(destinationPath, "imported map " + role + " volume");
            RejectReparsePoint(temporaryPath, "temporary imported map " + role + " volume");
            // A volume already imported and still matching is reused without copying again.
            if (await FileMatchesAsync(destinationPath, volume.Bytes, volume.Sha256, cancellationToken))
            {
                paths.Add(destinationPath);
                continue;
            }

            // A temporary file left from an earlier run is removed first, because CreateNew below
            // fails when the file exists.
            DeleteFileIfPresent(temporaryPath);
            try
            {
                await using (var source = new FileStream(
                    sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferBytes,
                    FileOptions.SequentialScan | FileOptions.Asynchronous))
                await using (var destination = new FileStream(
                    temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, BufferBytes,
                    FileOptions.SequentialScan | FileOptions.Asynchronous))
                {
                    await source.CopyToAsync(destination, BufferBytes, cancellationToken);
                    await destination.FlushAsync(cancellationToken);
                }

                // The copy is hashed again, which catches a source file that changed between the
                // first check and the copy.
                if (!await FileMatchesAsync(temporaryPath, volume.Bytes, volume.Sha256, cancellationToken))
                {
                    throw new InvalidDataException(
                        $"offline map {role} volume {index + 1} changed while being imported");
                }
                // The verified copy replaces whatever sits at the destination name.
                File.Move(temporaryPath, destinationPath, overwrite: true);
                paths.Add(destinationPath);
            }
            finally
            {
                // Removes the temporary copy on failure. After a successful move, the temporary
                // name no longer exists.
                DeleteFileIfPresent(temporaryPath);
            }
        }
        return paths;
    }

    // ---------------------------------------------------------------------------
    // Assembly and verification
    // ---------------------------------------------------------------------------

    private static async Task<MapArtifactStage?> TryUseReadyStageAsync(
        MapArtifactManifest manifest, string installRoot, IMapPairValidator validator,
        CancellationToken cancellationToken)
    {
        // The ready pair lives at staging/<pack hash>/ready, the same location
        // BuildAndValidateStageAsync renames into.
        var stagingRoot = StagingRoot(installRoot, manifest.Pack.Sha256);
        var readyPath = Path.Combine(stagingRoot, "ready");
        EnsureNoReparsePoints(installRoot, readyPath);
        // With no ready directory, null tells the caller to build the pair from volumes.
        if (!Directory.Exists(readyPath))
        {
            return null;
        }

        var packPath = Path.Combine(readyPath, PackFileName);
        var identityPath = Path.Combine(readyPath, IdentityFileName);
        RejectReparsePoint(packPath, "ready map pack");
        RejectReparsePoint(identityPath, "ready map identity");

        // A ready pair whose length or hash no longer matches is deleted, and null is returned so
        // the caller rebuilds it.
        if (!await FileMatchesAsync(packPath, manifest.Pack.Bytes, manifest.Pack.Sha256, cancellationToken) ||
            !await FileMatchesAsync(identityPath, manifest.Identity.Bytes, manifest.Identity.Sha256, cancellationToken))
        {
            TryDeleteDirectory(readyPath);
            return null;
        }

        try
        {
            // The identity binding is checked before the validator. A data failure deletes the
            // ready pair and propagates instead of falling back to a rebuild.
            await ValidateIdentityBindingAsync(manifest, identityPath, cancellationToken);
            await validator.ValidateAsync(packPath, identityPath, cancellationToken);
            return new MapArtifactStage(packPath, identityPath);
        }
        catch (InvalidDataException)
        {
            TryDeleteDirectory(readyPath);
            throw;
        }
    }

    private static async Task<MapArtifactStage> BuildAndValidateStageAsync(
        MapArtifactManifest manifest, string installRoot, IReadOnlyList<string> packVolumes,
        IReadOnlyList<string> identityVolumes, IMapPairValidator validator,
        CancellationToken cancellationToken)
    {
        // This repeats the ready-pair reuse of TryUseReadyStageAsync, for the case where a ready
        // directory appeared after that check.
        var stagingRoot = StagingRoot(installRoot, manifest.Pack.Sha256);
        var readyPath = Path.Combine(stagingRoot, "ready");
        EnsureNoReparsePoints(installRoot, readyPath);
        if (Directory.Exists(readyPath))
        {
            var existingPack = Path.Combine(readyPath, PackFileName);
            var existingIdentity = Path.Combine(readyPath, IdentityFileName);
            if (await FileMatchesAsync(existingPack, manifest.Pack.Bytes, manifest.Pack.Sha256, cancellationToken) &&
                await FileMatchesAsync(existingIdentity, manifest.Identity.Bytes, manifest.Identity.Sha256, cancellationToken))
            {
                try
                {
                    await ValidateIdentityBindingAsync(manifest, existingIdentity, cancellationToken);
                    await validator.ValidateAsync(existingPack, existingIdentity, cancellationToken);
                    return new MapArtifactStage(existingPack, existingIdentity);
                }
                catch (InvalidDataException)
                {
                    TryDeleteDirectory(readyPath);
                    throw;
                }
            }
        }

        // Build outside the live staging name and rename as the last construction
        // step. A start-time ready→active recovery scan can then never observe a
        // half-written staged pair.
        var incomingRoot = Path.Combine(stagingRoot, "incoming-" + Guid.NewGuid().ToString("N"));
        // The GUID suffix keeps each build in its own directory, so leftovers from earlier failed
        // builds never collide with it.
        Directory.CreateDirectory(incomingRoot);
        var incomingPack = Path.Combine(incomingRoot, PackFileName);
        var incomingIdentity = Path.Combine(incomingRoot, IdentityFileName);
        try
        {
            // Pack volumes and identity volumes are never concatenated together: each
            // descriptor list reassembles its own file.
            await AssembleFileAsync(packVolumes, incomingPack, manifest.Pack.Bytes, manifest.Pack.Sha256, cancellationToken);
            // The identity document is joined only from its own volumes and checked against its
            // own length and hash.
            await AssembleFileAsync(identityVolumes, incomingIdentity, manifest.Identity.Bytes, manifest.Identity.Sha256, cancellationToken);
            // The binding check runs before the validator, so a mismatched pair fails on the
            // binding with a specific message.
            await ValidateIdentityBindingAsync(manifest, incomingIdentity, cancellationToken);

            // Machine-code checksums and an atomic positional decode smoke run before
            // the candidate is offered to SetupEngine or to a live generation switch.
            await validator.ValidateAsync(incomingPack, incomingIdentity, cancellationToken);

            // An existing ready directory is renamed to a replaced-GUID name, and the new pair is
            // renamed into place.
            if (Directory.Exists(readyPath))
            {
                var retiredRoot = Path.Combine(stagingRoot, "replaced-" + Guid.NewGuid().ToString("N"));
                Directory.Move(readyPath, retiredRoot);
                try
                {
                    Directory.Move(incomingRoot, readyPath);
                }
                catch
                {
                    // If the new pair could not be moved in, the previous ready directory is
                    // restored before the error propagates.
                    if (!Directory.Exists(readyPath) && Directory.Exists(retiredRoot))
                    {
                        Directory.Move(retiredRoot, readyPath);
                    }
                    throw;
                }
                // The retired pair is removed on a best-effort basis; a failure leaves it under
                // its replaced- name.
                TryDeleteDirectory(retiredRoot);
            }
            else
            {
                Directory.Move(incomingRoot, readyPath);
            }
            return new MapArtifactStage(Path.Combine(readyPath, PackFileName),
                Path.Combine(readyPath, IdentityFileName));
        }
        finally
        {
            // Removes a half-built incoming directory after any failure. After a successful rename
            // it no longer exists.
            if (Directory.Exists(incomingRoot))
            {
                TryDeleteDirectory(incomingRoot);
            }
        }
    }

    private static async Task AssembleFileAsync(
        IReadOnlyList<string> volumes, string outputPath, long expectedBytes, string expectedSha256,
        CancellationToken cancellationToken)
    {
        // CreateNew requires that the output file not exist yet, which holds inside the freshly
        // created incoming directory.
        await using (var output = new FileStream(
            outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, BufferBytes,
            FileOptions.SequentialScan | FileOptions.Asynchronous))
        {
            // Volumes are appended strictly in list order, which is manifest order, so their order
            // in the manifest defines the byte layout.
            foreach (var volumePath in volumes)
            {
                await using var input = new FileStream(
                    volumePath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferBytes,
                    FileOptions.SequentialScan | FileOptions.Asynchronous);
                await input.CopyToAsync(output, BufferBytes, cancellationToken);
            }
        }

        // The joined file is hashed as a whole against the file-level length and hash, beyond the
        // per-volume checks.
        if (!await FileMatchesAsync(outputPath, expectedBytes, expectedSha256, cancellationToken))
        {
            throw new InvalidDataException("assembled map artifact failed its length or SHA-256 check");
        }
    }

    /// <summary>
    /// Proves the manifest, the decompressed identity, and the identity pack header
    /// all name the same bound format-2 source identity. Runs before a single
    /// checksum or decode check so a mismatched pair fails with its real reason.
    /// </summary>
    internal static async Task ValidateIdentityBindingAsync(
        MapArtifactManifest manifest, string identityPath, CancellationToken cancellationToken)
    {
        byte[] bytes;
        await using (var stream = File.OpenRead(identityPath))
        {
            // The document is read into memory under the 4 MiB identity cap.
            bytes = await ReadBoundedAsync(stream, (int)MaximumIdentityBytes, "map identity document", cancellationToken);
        }
        try
        {
            // Parsing is strict: trailing commas and comments are rejected, and nesting is capped
            // at 64.
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 64
            });
            var root = RequireObject(document.RootElement, "map identity document");
            // The schema must match this literal exactly, compared ordinally.
            RequireString(root, "schema", "map identity document", "soltedex.map-pack-identity.v1");

            var pack = RequireObjectProperty(root, "pack", "map identity document");
            // The pack length and hash recorded in the identity document must equal the
            // manifest's. Lowercase hex is already enforced on the manifest side, so the ordinal
            // compare works.
            RequireInt64(pack, "bytes", "map identity pack", manifest.Pack.Bytes);
            RequireString(pack, "sha256", "map identity pack", manifest.Pack.Sha256);

            var runtime = RequireObjectProperty(root, "runtime", "map identity document");
            // The manifest range must lie inside the identity's runtime range. For example, an
            // identity range of 1..3 accepts a manifest of 2..2, while 3..4 rejects it.
            var minimum = RequireInt64(runtime, "minimum_map_format", "map identity runtime");
            var maximum = RequireInt64(runtime, "maximum_map_format", "map identity runtime");
            if (manifest.MinimumMapFormat < minimum || manifest.MaximumMapFormat > maximum)
            {
                throw new InvalidDataException(
                    "map artifact manifest format range is not contained by the identity document");
            }

            var source = RequireObjectProperty(root, "source_identity", "map identity document");
            // Ties the identity document to the manifest's source identity hash, the third leg of
            // the binding.
            RequireString(source, "sha256", "map identity source", manifest.SourceIdentitySha256);
        }
        catch (JsonException exception)
        {
            // JSON, type and number errors are rewrapped below, so callers of this method see
            // InvalidDataException only.
            throw new InvalidDataException("map identity document JSON is invalid", exception);
        }
        catch (InvalidOperationException exception)
        {
            throw new InvalidDataException("map identity document has an invalid value type", exception);
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException("map identity document has an invalid numeric value", exception);
        }
    }

    /// <summary>
    /// Returns the element unchanged when it is an object, so calls can be chained.
    /// </summary>
    private static JsonElement RequireObject(JsonElement value, string label)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException(label + " must be a JSON object");
        }
        return value;
    }

    /// <summary>
    /// A missing property and a property that is not an object fail with different messages, naming
    /// the path through the label.
    /// </summary>
    private static JsonElement RequireObjectProperty(JsonElement parent, string name, string label)
    {
        if (!parent.TryGetProperty(name, out var value))
        {
            throw new InvalidDataException(label + " is missing " + name);
        }
        return RequireObject(value, label + "." + name);
    }

    /// <summary>
    /// The property must exist, be a JSON string, and equal the expected value ordinally. A JSON
    /// null or a number fails as "must be a string".
    /// </summary>
    private static string RequireString(JsonElement parent, string name, string label, string expected)
    {
        if (!parent.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.String ||
            value.GetString() is not { } actual)
        {
            throw new InvalidDataException(label + "." + name + " must be a string");
        }
        if (!actual.Equals(expected, StringComparison.Ordinal))
        {
            throw new InvalidDataException(label + "." + name + " does not match the selected map artifact");
        }
        return actual;
    }

    /// <summary>
    /// The value must be a JSON number that fits in Int64, so 1.5 or 1e30 is rejected.
    /// </summary>
    private static long RequireInt64(JsonElement parent, string name, string label)
    {
        if (!parent.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.Number ||
            !value.TryGetInt64(out var number))
        {
            throw new InvalidDataException(label + "." + name + " must be a signed 64-bit integer");
        }
        return number;
    }

    /// <summary>
    /// Reads the value and also demands that it equal the expected value.
    /// </summary>
    private static void RequireInt64(JsonElement parent, string name, string label, long expected)
    {
        if (RequireInt64(parent, name, label) != expected)
        {
            throw new InvalidDataException(label + "." + name + " does not match the selected map artifact");
        }
    }

    // ---------------------------------------------------------------------------
    // Disk, URL, and ETag helpers
    // ---------------------------------------------------------------------------

    /// <summary>
    /// Counts downloaded volume bytes as available: staging already holds them, so
    /// requiring all outputs again would demand the downloads exist twice and
    /// falsely reject a reinstall that is entirely satisfiable.
    /// </summary>
    private async Task ReserveDiskAsync(
        string stagingRoot, string volumeRoot, MapArtifactManifest manifest, CancellationToken cancellationToken)
    {
        // Only volumes not yet cached with the right hash count as missing, which hashes every
        // cached volume once up front.
        var missingPackBytes = await MissingVolumeBytesAsync("pack", manifest.Pack, volumeRoot, cancellationToken);
        var missingIdentityBytes = await MissingVolumeBytesAsync("identity", manifest.Identity, volumeRoot, cancellationToken);
        var missingBytes = checked(missingPackBytes + missingIdentityBytes);
        // Space for the two assembled files is always required, because the pair is rebuilt next
        // to the volumes.
        var assembledOutputsBytes = checked(manifest.Pack.Bytes + manifest.Identity.Bytes);
        // Missing volumes + the assembled pack and identity.
        var required = checked(missingBytes + assembledOutputsBytes);
        // For example, a 1000-byte pack in two 500-byte volumes with one cached, plus a 10-byte
        // identity with nothing cached, gives 510 missing + 1010 outputs = 1520 bytes required.
        var available = _availableFreeSpace(stagingRoot);
        if (available < required)
        {
            throw new IOException(
                $"not enough free disk space for the map artifact: need {required} bytes, " +
                $"but only {available} bytes are available");
        }
    }

    private static async Task<long> MissingVolumeBytesAsync(
        string role, MapArtifactFile file, string volumeRoot, CancellationToken cancellationToken)
    {
        // Adds up the declared sizes of volumes whose cached file is absent, the wrong length, or
        // the wrong hash.
        long missing = 0;
        for (var index = 0; index < file.Volumes.Count; index++)
        {
            var volume = file.Volumes[index];
            var path = Path.Combine(volumeRoot, OfflineVolumeFileName(role, index));
            RejectReparsePoint(path, "cached map " + role + " volume");
            if (!await FileMatchesAsync(path, volume.Bytes, volume.Sha256, cancellationToken))
            {
                missing = checked(missing + volume.Bytes);
            }
        }
        return missing;
    }

    private static long AvailableFreeSpace(string path)
    {
        // The drive is found from the root of the full path, so a relative staging path resolves
        // against the current directory.
        var fullPath = Path.GetFullPath(path);
        var root = Path.GetPathRoot(fullPath) ?? throw new IOException("cannot determine the drive for " + fullPath);
        return new DriveInfo(root).AvailableFreeSpace;
    }

    /// <summary>
    /// The hash is lowercased so that directory names stay consistent. The manifest rules already
    /// require lowercase.
    /// </summary>
    private static string StagingRoot(string installRoot, string packSha256) =>
        Path.Combine(installRoot, MapRootDirectoryName, StagingDirectoryName, packSha256.ToLowerInvariant());

    private static void RequireTrustworthyUrl(Uri uri, string label)
    {
        // https is accepted for any host, and http only for loopback addresses.
        if (uri.Scheme == Uri.UriSchemeHttps)
        {
            return;
        }
        if (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)
        {
            return;
        }
        throw new InvalidDataException($"refusing non-https {label} URL: {uri}");
    }

    private static void RequireSha256(string? value, string label)
    {
        // Exactly 64 characters of 0-9 and a-f are required, so an uppercase digest is rejected
        // here.
        if (value is null || value.Length != 64 || value.Any(character =>
                character is not (>= '0' and <= '9' or >= 'a' and <= 'f')))
        {
            throw new InvalidDataException(label + " SHA-256 must contain exactly 64 lowercase ASCII hex digits");
        }
    }

    private static void RequireTrustworthyResponseUrl(
        HttpResponseMessage response, Uri declaredUri, string label)
    {
        // The request URI on the response's request message is the URL the body actually came from
        // after redirects.
        var finalUri = response.RequestMessage?.RequestUri
            ?? throw new InvalidDataException(label + " response has no final URL");
        // An https request redirected to plain http is refused, even when the target is a loopback
        // address.
        if (declaredUri.Scheme == Uri.UriSchemeHttps && finalUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidDataException(label + " redirected from HTTPS to a non-HTTPS URL");
        }
        RequireTrustworthyUrl(finalUri, label);
    }

    /// <summary>Returns the canonical tag for a strong ETag, or null for a weak one.</summary>
    private static string? StrongEtag(EntityTagHeaderValue? etag) =>
        etag is null || etag.IsWeak ? null : etag.ToString();

    /// <summary>
    /// Parses a stored tag string. A null, unparsable or weak tag returns false, which disables
    /// resuming.
    /// </summary>
    private static bool IsStrongEtag(string? value) =>
        EntityTagHeaderValue.TryParse(value, out var etag) && !etag.IsWeak;

    // ---------------------------------------------------------------------------
    // Resume metadata, durability, and small utilities
    // ---------------------------------------------------------------------------

    private sealed record ResumeState(string Url, long Bytes, string StrongEtag);

    /// <summary>
    /// Any missing, oversized, unreadable or malformed state yields null, meaning "start cold"
    /// rather than an error.
    /// </summary>
    private static ResumeState? ReadResumeState(string path)
    {
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length > MaximumResumeStateBytes)
            {
                return null;
            }
            // Default options are used here, matching how WriteResumeState serializes the record.
            return JsonSerializer.Deserialize<ResumeState>(File.ReadAllBytes(path));
        }
        catch (IOException)
        {
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The state is written to a unique temporary name and then moved over the target, so a reader
    /// sees either the old file or the new one.
    /// </summary>
    private static void WriteResumeState(string path, ResumeState state)
    {
        var temporaryPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllBytes(temporaryPath, JsonSerializer.SerializeToUtf8Bytes(state));
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // Removes the temporary file if the write or move failed. After a successful move, the
            // temporary name is gone.
            DeleteFileIfPresent(temporaryPath);
        }
    }

    /// <summary>
    /// The length is compared before hashing, so a wrong-size or missing file is rejected without
    /// reading it.
    /// </summary>
    internal static async Task<bool> FileMatchesAsync(
        string path, long expectedBytes, string expectedSha256, CancellationToken cancellationToken)
    {
        if (!File.Exists(path) || new FileInfo(path).Length != expectedBytes)
        {
            return false;
        }
        await using var stream = File.OpenRead(path);
        var digest = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
        // The comparison ignores case because Convert.ToHexString returns uppercase while manifest
        // hashes are lowercase.
        return digest.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the whole stream into memory, stopping once the total would exceed maximumBytes.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(
        Stream stream, int maximumBytes, string label, CancellationToken cancellationToken)
    {
        using var output = new MemoryStream();
        var buffer = new byte[64 * 1024];
        while (true)
        {
            var read = await stream.ReadAsync(buffer, cancellationToken);
            if (read == 0)
            {
                return output.ToArray();
            }
            // The check runs before each write, so a stream of exactly maximumBytes passes and one
            // byte more throws.
            if (output.Length + read > maximumBytes)
            {
                throw new InvalidDataException($"{label} exceeds the {maximumBytes}-byte limit");
            }
            output.Write(buffer, 0, read);
        }
    }

    /// <summary>
    /// Opening with FileShare.None makes a second open of the same lock file fail with IOException
    /// while this stream is held. The lock file itself is left in place afterwards.
    /// </summary>
    private static FileStream AcquireStagingLock(string stagingRoot)
    {
        var lockPath = Path.Combine(stagingRoot, ".map-artifact.lock");
        RejectReparsePoint(lockPath, "map artifact staging lock");
        return new FileStream(
            lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.None);
    }

    /// <summary>
    /// Every existing directory from the install root down to the target is checked for links.
    /// </summary>
    internal static void EnsureNoReparsePoints(string installRoot, string targetPath)
    {
        var root = Path.GetFullPath(installRoot);
        var target = Path.GetFullPath(targetPath);
        var relative = Path.GetRelativePath(root, target);
        // Rejects a target outside the root. For example, a target on another drive yields a
        // rooted relative path, and a target beside the root yields one starting with "..".
        if (Path.IsPathRooted(relative) || relative == ".." ||
            relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new InvalidDataException("map staging path escapes the install root");
        }

        RejectReparsePoint(root, "map install root");
        var current = root;
        // For example, root C:\app and target C:\app\map\staging\ab check C:\app\map, then
        // C:\app\map\staging, then C:\app\map\staging\ab.
        foreach (var component in relative.Split(
            Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, component);
            RejectReparsePoint(current, "map staging path");
        }
    }

    internal static void RejectReparsePoint(string path, string label)
    {
        // A path that does not exist passes, so callers can use this check before creating the
        // path.
        if ((File.Exists(path) || Directory.Exists(path)) &&
            (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException(label + " must not be a symbolic link or reparse point");
        }
    }

    /// <summary>
    /// Copies the partial file to a detached name and moves that copy back over the
    /// original before any Range request, so the resumed file is one this process owns.
    /// </summary>
    private static async Task DetachPartialFileAsync(
        string partialPath, long expectedBytes, CancellationToken cancellationToken)
    {
        // The partial is copied to a fresh name and moved back over itself. The file that is
        // appended to is then one this process just created.
        RejectReparsePoint(partialPath, "partial map volume");
        var detachedPath = partialPath + ".detached-" + Guid.NewGuid().ToString("N");
        try
        {
            await using (var source = new FileStream(
                partialPath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferBytes,
                FileOptions.SequentialScan | FileOptions.Asynchronous))
            await using (var destination = new FileStream(
                detachedPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, BufferBytes,
                FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                await source.CopyToAsync(destination, BufferBytes, cancellationToken);
                await destination.FlushAsync(cancellationToken);
            }
            // The copy must be exactly as long as the resume offset computed earlier; any other
            // length aborts the try with a retryable IOException.
            if (new FileInfo(detachedPath).Length != expectedBytes)
            {
                throw new IOException("partial map volume changed while detaching it for resume");
            }
            File.Move(detachedPath, partialPath, overwrite: true);
        }
        finally
        {
            DeleteFileIfPresent(detachedPath);
        }
    }

    /// <summary>
    /// Private signal from a refused resume to the retry loop, which turns it into a cold retry
    /// while tries remain.
    /// </summary>
    private sealed class ResumeRestartException : Exception
    {
        public ResumeRestartException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Best-effort recursive delete: a missing directory, an IO error or an access error is
    /// swallowed and leaves the directory as it was.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            Directory.Delete(path, recursive: true);
        }
        catch (DirectoryNotFoundException)
        {
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// A missing file needs no handling here, and a missing parent directory is caught, so deleting
    /// an absent path is a no-op.
    /// </summary>
    private static void DeleteFileIfPresent(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (DirectoryNotFoundException)
        {
        }
    }
}
