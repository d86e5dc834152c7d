/*
 * Drives world-map setup from configuration to a staged, validated pair without publishing it. It
 * resolves catalog and direct-manifest sources and rejects both or neither. It then asks the
 * identity provider for the retail source identity and, for a catalog, selects the matching
 * manifest. The loaded manifest must declare that same identity. A downloader then stages the
 * pair, either from an offline import directory or by download, running the injected validator,
 * and its progress is forwarded through this class's event.
 */
namespace ACSetupWizard;

/// <summary>Verified but not yet published world-map pair.</summary>
public sealed record MapArtifactReady(
    MapArtifactManifest Manifest,
    MapArtifactStage Stage);

/// <summary>Resolves configuration, exact source identity, and staged download/import order.</summary>
public sealed class MapArtifactSetup
{
    /// <summary>
    /// The HTTP client is shared by catalog loading, manifest loading and the downloader, so
    /// redirect and timeout behaviour comes from whoever constructs it.
    /// </summary>
    private readonly HttpClient _http;
    private readonly IMapSourceIdentityProvider _sourceIdentity;
    private readonly IMapPairValidator _validator;

    /// <summary>World-pair setup dependencies.</summary>
    public MapArtifactSetup(
        HttpClient http, IMapSourceIdentityProvider sourceIdentity, IMapPairValidator validator)
    {
        _http = http;
        _sourceIdentity = sourceIdentity;
        _validator = validator;
    }

    /// <inheritdoc cref="MapArtifactDownloader.Progress" />
    public event Action<long, long, string>? Progress;

    /// <summary>Stages but never publishes a trusted, structurally valid world-map pair.</summary>
    public async Task<MapArtifactReady> StageConfiguredAsync(
        StartOptions options, string baseDirectory, string datDirectory,
        string installRoot, Action<string> log, CancellationToken cancellationToken)
    {
        // The catalog is resolved first because its presence decides whether the neighbouring
        // manifest file is considered at all.
        string? catalogSource = MapArtifactSelector.ResolveCatalogSource(options, baseDirectory);
        string? directManifestSource = MapArtifactSelector.ResolveDirectManifestSource(
            options, baseDirectory, catalogSource is not null);
        // Both sources at once can only come from an explicit manifest combined with an explicit
        // catalog.
        if (directManifestSource is not null && catalogSource is not null)
            throw new InvalidDataException(
                "map setup is ambiguous: configure either a direct manifest or a source catalog");
        if (directManifestSource is null && catalogSource is null)
        {
            // This distinguishes an import directory that lacks a manifest from a run with nothing
            // configured, so each gets its own guidance.
            if (options.MapImportDir is not null)
                throw new InvalidDataException(
                    "--map-import requires --map-manifest or map-artifact-manifest.json inside the import directory");
            throw new InvalidDataException(
                "required world-map artifact is not configured; install a release that declares map_manifest, " +
                "pass --map-manifest/--map-catalog, or provide --map-import for an offline install");
        }

        // The identity is computed for direct manifests too, because every manifest is checked
        // against it below.
        log("[wizard] map: computing retail source identity");
        MapSourceObservation observation = await _sourceIdentity
            .ComputeAsync(datDirectory, cancellationToken);
        log("[wizard] map: observed source identity " + observation.SourceIdentitySha256);

        string manifestSource;
        if (directManifestSource is not null)
        {
            manifestSource = directManifestSource;
        }
        else
        {
            MapArtifactCatalog catalog = await MapArtifactSelector.LoadCatalogAsync(
                catalogSource!, _http, cancellationToken);
            manifestSource = MapArtifactSelector.SelectManifestSource(
                catalog, catalogSource!, observation.SourceIdentitySha256);
            log("[wizard] map: selected manifest " + manifestSource);
        }

        MapArtifactManifest manifest = await MapArtifactDownloader.LoadManifestAsync(
            manifestSource, _http, cancellationToken);
        // Selection alone is not enough: a catalog entry or a direct manifest can point to a
        // manifest declaring another identity, and the manifest's own declaration decides.
        if (manifest.SourceIdentitySha256 != observation.SourceIdentitySha256)
            throw new InvalidDataException(
                $"unsupported map source identity: observed {observation.SourceIdentitySha256}; " +
                $"manifest requires {manifest.SourceIdentitySha256}. Restore supported retail " +
                "DATs or use an offline artifact declared for this exact identity.");

        MapArtifactDownloader downloader = new(_http, null);
        // The lambda reads Progress each time it fires, so handlers attached to this class at any
        // point before staging receive the downloader's events.
        downloader.Progress += (done, total, label) => Progress?.Invoke(done, total, label);
        log("[wizard] map: staging verified world-map artifact");
        MapArtifactStage stage;
        // An import directory selects offline staging from local files; otherwise the manifest's
        // artifacts are downloaded.
        if (options.MapImportDir is string importDirectory)
            stage = await downloader.StageOfflineImportAsync(
                manifest, importDirectory, installRoot, _validator, cancellationToken);
        else
            stage = await downloader.StageDownloadAsync(
                manifest, installRoot, _validator, cancellationToken);
        // The log shows the staging directory only; publishing the pair is left to whoever
        // receives the result.
        log("[wizard] map: structurally validated staging pair at " +
            Path.GetDirectoryName(stage.PackPath)!);
        return new MapArtifactReady(manifest, stage);
    }
}
