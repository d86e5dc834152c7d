/*
 * Decides where the world-map manifest comes from, loads a source catalog from a local file or an
 * HTTP(S) URL, and picks the one manifest whose entry matches an observed source identity.
 * Precedence runs explicit catalog, then explicit manifest or offline import directory, then a
 * catalog file and finally a manifest file next to the base directory. Callers resolve the catalog
 * source first and pass whether one exists into ResolveDirectManifestSource. SelectManifestSource
 * resolves a relative manifest against the catalog's ResolvedSource, which only LoadCatalogAsync
 * sets. Remote reads must use HTTPS or plain HTTP to a literal loopback address, are capped at 1
 * MiB, and reject unknown JSON members.
 */
using System.Net;
using System.Text.Json.Serialization;

namespace ACSetupWizard;

/// <summary>Catalog selection and HTTP validation shared by setup and hermetic tests.</summary>
public static class MapArtifactSelector
{
    /// <summary>Versioned repository schema.</summary>
    public const string CatalogSchema = "soltedex.map-artifact-catalog.v1";

    /// <summary>Stable release filename.</summary>
    public const string CatalogFileName = "map-artifact-catalog.json";

    /// <summary>Maximum materialized catalog size.</summary>
    public const int MaximumCatalogBytes = 1024 * 1024;

    /// <summary>Maximum exact-identity entries accepted from one catalog.</summary>
    public const int MaximumCatalogEntries = 256;

    /// <summary>Returns whether a release-declared manifest may fill setup's implicit manifest.</summary>
    public static bool CanUseReleaseManifestFallback(StartOptions options, string baseDirectory) =>
        options.MapCatalogPathOrUrl is null
        && options.MapManifestPathOrUrl is null
        && options.MapImportDir is null
        && !File.Exists(Path.Combine(baseDirectory, CatalogFileName))
        && !File.Exists(Path.Combine(baseDirectory, "map-artifact-manifest.json"));

    /// <summary>
    /// Uses the release manifest only for the otherwise-unconfigured default run; direct and
    /// offline manifests disable ambient catalog/fallback discovery.
    /// </summary>
    public static bool ApplyReleaseManifestFallback(
        StartOptions options, string baseDirectory, string? mapManifest)
    {
        // Fallback applies only when no catalog, manifest or import directory was given and
        // neither neighbouring file exists. A blank release manifest leaves the options untouched
        // and returns false.
        if (!CanUseReleaseManifestFallback(options, baseDirectory) || string.IsNullOrWhiteSpace(mapManifest))
            return false;

        // Writing into the options makes later ResolveDirectManifestSource calls return this
        // manifest as if it had been passed explicitly.
        options.MapManifestPathOrUrl = mapManifest;
        return true;
    }

    /// <summary>An explicit catalog wins over neighbouring manifest defaults and offline import.</summary>
    public static string? ResolveCatalogSource(StartOptions options, string baseDirectory)
    {
        // An explicit catalog is returned even if a manifest or import directory is also set; the
        // setup class then rejects that combination.
        if (options.MapCatalogPathOrUrl is not null) return options.MapCatalogPathOrUrl;
        // A configured manifest or import directory suppresses discovery of a catalog file in the
        // base directory.
        if (options.MapManifestPathOrUrl is not null || options.MapImportDir is not null) return null;
        string local = Path.Combine(baseDirectory, CatalogFileName);
        return File.Exists(local) ? local : null;
    }

    /// <summary>
    /// Returns a manifest that bypasses catalog selection, including the manifest
    /// inside an offline import directory.
    /// </summary>
    public static string? ResolveDirectManifestSource(
        StartOptions options, string baseDirectory, bool catalogConfigured)
    {
        // An explicit manifest is returned even when a catalog is configured, so the caller can
        // report the conflict as ambiguous.
        if (options.MapManifestPathOrUrl is not null) return options.MapManifestPathOrUrl;
        if (options.MapImportDir is string importDirectory)
        {
            // This can only be an explicit catalog, because an import directory already stops
            // ResolveCatalogSource from finding the neighbouring catalog file.
            if (catalogConfigured)
                throw new InvalidDataException("offline map import cannot be combined with an explicit source catalog");
            string importedManifest = Path.Combine(importDirectory, "map-artifact-manifest.json");
            // A missing manifest inside the import directory yields null; the setup class then
            // raises the --map-import configuration error.
            return File.Exists(importedManifest) ? importedManifest : null;
        }
        // When a catalog exists, the neighbouring manifest file is ignored rather than treated as
        // a second source.
        if (catalogConfigured) return null;
        string local = Path.Combine(baseDirectory, "map-artifact-manifest.json");
        return File.Exists(local) ? local : null;
    }

    /// <summary>Loads one catalog without accepting insecure remote URLs or insecure redirects.</summary>
    public static async Task<MapArtifactCatalog> LoadCatalogAsync(
        string pathOrUrl, HttpClient http, CancellationToken cancellationToken)
    {
        byte[] bytes;
        string resolvedSource;
        // Only absolute http and https URLs take the network path; every other string is opened as
        // a filesystem path.
        if (TryRemoteUri(pathOrUrl, out Uri? uri))
        {
            // The scheme is checked before any request is sent, so a non-loopback http URL never
            // reaches the network.
            RequireTrustworthyUri(uri!);
            using HttpRequestMessage request = new(HttpMethod.Get, uri);
            using HttpResponseMessage response = await http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            // HttpClient's redirect handling leaves the last redirected URL on the response's
            // request message, and that final URL becomes the base for relative manifest paths.
            Uri finalUri = response.RequestMessage?.RequestUri
                ?? throw new InvalidDataException("map catalog response has no final URL");
            // Blocks a redirect from HTTPS down to HTTP, which RequireTrustworthyUri alone would
            // allow when the target is a loopback address.
            RequireTrustworthyResponse(uri!, finalUri);
            resolvedSource = finalUri.AbsoluteUri;
            // A declared Content-Length over the cap fails before the body is read. A missing or
            // understated header is still caught by ReadBoundedAsync.
            if (response.Content.Headers.ContentLength is { } declared && declared > MaximumCatalogBytes)
                throw new InvalidDataException("map artifact catalog exceeds 1 MiB");
            await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            bytes = await ReadBoundedAsync(stream, MaximumCatalogBytes, cancellationToken);
        }
        else
        {
            // The absolute path is stored so relative manifest entries resolve against a fixed
            // directory rather than the current working directory.
            resolvedSource = Path.GetFullPath(pathOrUrl);
            await using FileStream stream = new(
                resolvedSource,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                64 * 1024,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            // The file length gives an early rejection; the bounded read still guards against a
            // file that grows while it is being read.
            if (stream.Length > MaximumCatalogBytes)
                throw new InvalidDataException("map artifact catalog exceeds 1 MiB");
            bytes = await ReadBoundedAsync(stream, MaximumCatalogBytes, cancellationToken);
        }

        MapArtifactCatalog? catalog;
        try
        {
            // The options repeat the type's Disallow attribute, so an unknown property anywhere is
            // a parse error. Nesting deeper than 32 levels also fails.
            catalog = System.Text.Json.JsonSerializer.Deserialize<MapArtifactCatalog>(bytes, new System.Text.Json.JsonSerializerOptions
            {
                MaxDepth = 32,
                UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            });
        }
        catch (System.Text.Json.JsonException error)
        {
            // Wrapping the parse error as InvalidDataException makes the failure policy report it
            // as a configuration error with exit code 2.
            throw new InvalidDataException("map artifact catalog JSON is invalid", error);
        }
        // A JSON document consisting of the literal null deserializes without error to a null
        // catalog.
        if (catalog is null) throw new InvalidDataException("map artifact catalog is null");

        // ResolvedSource is set only after validation passes, so a rejected catalog never carries
        // a usable base location.
        ValidateCatalog(catalog);
        catalog.ResolvedSource = resolvedSource;
        return catalog;
    }

    /// <summary>Selects exactly one manifest URL/path using the observed authoritative source.</summary>
    public static string SelectManifestSource(
        MapArtifactCatalog catalog, string catalogSource, string observedSourceIdentity)
    {
        // The observed digest must be 64 lowercase hex characters. The comparison below is
        // ordinal, so an uppercase digest could never match entries that validation forces to be
        // lowercase.
        if (!MapSourceIdentityProcess.IsSha256(observedSourceIdentity))
            throw new InvalidDataException("observed map source identity is invalid");
        var matches = catalog.Entries
            .Where(entry => entry.SourceIdentitySha256 == observedSourceIdentity)
            .ToList();
        if (matches.Count == 0)
        {
            // The error lists each supported identity once, in sorted order, so the message is
            // stable whatever the entry order.
            string supported = string.Join(", ", catalog.Entries
                .Select(entry => entry.SourceIdentitySha256)
                .Distinct()
                .OrderBy(value => value));
            throw new InvalidDataException(
                $"unsupported map source identity: observed {observedSourceIdentity}; " +
                $"supported {supported}. Restore supported retail DATs or use an offline " +
                "artifact declared for this exact identity.");
        }
        // Two entries declaring the same identity are rejected even if they name the same
        // manifest.
        if (matches.Count > 1)
            throw new InvalidDataException(
                $"ambiguous map artifact catalog: {matches.Count} entries declare source " +
                observedSourceIdentity);

        MapArtifactCatalogEntry selected = matches[0];
        // ResolvedSource is empty only for a catalog not produced by LoadCatalogAsync; in that
        // case the caller's catalogSource string serves as the base.
        return ResolveManifestSource(string.IsNullOrEmpty(catalog.ResolvedSource)
            ? catalogSource : catalog.ResolvedSource, selected.Manifest);
    }

    private static void ValidateCatalog(MapArtifactCatalog catalog)
    {
        // Both the schema string and the asset id must match exactly; there is no version
        // negotiation.
        if (catalog.Schema != CatalogSchema || catalog.AssetId != "world-map")
            throw new InvalidDataException("unsupported map artifact catalog schema or asset id");
        // Entries becomes null when the JSON has "entries": null. Between 1 and 256 entries are
        // accepted.
        if (catalog.Entries is null ||
            catalog.Entries.Count == 0 ||
            catalog.Entries.Count > MaximumCatalogEntries)
            throw new InvalidDataException("map artifact catalog entry count is outside bounds");
        foreach (MapArtifactCatalogEntry entry in catalog.Entries)
        {
            // A null array element, a malformed digest, a blank manifest or one longer than 2048
            // characters rejects the whole catalog.
            if (entry is null ||
                !MapSourceIdentityProcess.IsSha256(entry.SourceIdentitySha256) ||
                string.IsNullOrWhiteSpace(entry.Manifest) || entry.Manifest.Length > 2048)
                throw new InvalidDataException("map artifact catalog entry is invalid");
        }
    }

    private static string ResolveManifestSource(string catalogSource, string manifest)
    {
        if (TryRemoteUri(catalogSource, out Uri? catalogUri))
        {
            Uri manifestUri = new(catalogUri!, manifest);
            RequireTrustworthyUri(manifestUri);
            // An HTTP loopback catalog may point to an HTTPS manifest, but an HTTPS catalog may
            // never point to an HTTP one.
            if (catalogUri!.Scheme == Uri.UriSchemeHttps && manifestUri.Scheme != Uri.UriSchemeHttps)
                throw new InvalidDataException("HTTPS map catalog cannot select a non-HTTPS manifest");
            return manifestUri.AbsoluteUri;
        }

        // A local catalog may still name an absolute remote manifest, which is held to the same
        // scheme rule.
        if (TryRemoteUri(manifest, out Uri? directManifestUri))
        {
            RequireTrustworthyUri(directManifestUri!);
            return directManifestUri!.AbsoluteUri;
        }

        // A local manifest must stay inside the catalog's directory. With catalog
        // C:\r\catalog.json, "m\x.json" gives C:\r\m\x.json, while "..\x.json" gives C:\x.json and
        // fails. The trailing separator on the boundary stops C:\rr\x.json from passing as a
        // prefix match of C:\r.
        string catalogDirectory = Path.GetDirectoryName(Path.GetFullPath(catalogSource))
            ?? throw new InvalidDataException("map catalog path has no parent");
        if (Path.IsPathRooted(manifest))
            throw new InvalidDataException("local map catalog manifest must be relative to the catalog directory");
        string result = Path.GetFullPath(Path.Combine(catalogDirectory, manifest));
        string boundary = Path.TrimEndingDirectorySeparator(Path.GetFullPath(catalogDirectory)) +
            Path.DirectorySeparatorChar;
        if (!result.StartsWith(boundary, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("local map catalog manifest escapes the catalog directory");
        return result;
    }

    /// <summary>
    /// Returns true only for absolute URLs with the http or https scheme; every other input,
    /// including file URIs, reports false.
    /// </summary>
    private static bool TryRemoteUri(string value, out Uri? uri)
    {
        if (Uri.TryCreate(value, UriKind.Absolute, out Uri? parsed) &&
            (parsed.Scheme == Uri.UriSchemeHttps || parsed.Scheme == Uri.UriSchemeHttp))
        {
            uri = parsed;
            return true;
        }
        uri = null;
        return false;
    }

    private static void RequireTrustworthyUri(Uri uri)
    {
        if (uri.Scheme == Uri.UriSchemeHttps) return;
        if (uri.Scheme == Uri.UriSchemeHttp &&
            IPAddress.TryParse(uri.Host, out IPAddress? address) &&
            IPAddress.IsLoopback(address))
            return;
        throw new InvalidDataException("map catalog and manifest URLs require HTTPS");
    }

    private static void RequireTrustworthyResponse(Uri original, Uri final)
    {
        if (final is null)
            throw new InvalidDataException("map catalog response has no final URL");
        RequireTrustworthyUri(final);
        if (original.Scheme == Uri.UriSchemeHttps && final.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("HTTPS map catalog redirected to a non-HTTPS URL");
    }

    /// <summary>
    /// Reads in 64 KiB chunks and throws as soon as the running total would exceed the cap. A body
    /// of exactly 1,048,576 bytes is accepted; one more byte fails.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(
        Stream stream, int maximumBytes, CancellationToken cancellationToken)
    {
        using MemoryStream output = new();
        byte[] buffer = new byte[64 * 1024];
        while (true)
        {
            int read = await stream.ReadAsync(buffer, cancellationToken);
            if (read == 0) return output.ToArray();
            if (output.Length + read > maximumBytes)
                throw new InvalidDataException("map artifact catalog exceeds 1 MiB");
            output.Write(buffer, 0, read);
        }
    }
}
