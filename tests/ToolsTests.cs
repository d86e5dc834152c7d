/*
 * Runs the processor and the map stage against stub tools copied from the repo's stubs/ into a
 * temporary release layout, with dat files that hold only their own names. The processor tests
 * check the step marks PackRunner reports and its exit code. The map tests publish a small pack
 * and identity pair with its manifest, serve or import it, then stage it through MapArtifactSetup
 * and activate it with MapArtifactActivator. The validator test separates a refused artifact from
 * a failure to read one. The stubs are run with python3, so it must be found on PATH.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using ACSetupWizard;
using ChannelStandIn;
using Xunit;

// The processor and the map stage through the stand-ins of the release's own tools (stubs/),
// laid out as a release: tools/ and datpipe/datpipe.exe side by side.
public sealed class ToolsTests : IDisposable
{
    /// <summary>
    /// The four dat files the processor validates; one test deletes one of them to make validation
    /// fail.
    /// </summary>
    static readonly string[] Dats =
        ["client_portal.dat", "client_cell_1.dat", "client_highres.dat", "client_local_English.dat"];

    readonly string _temp = Directory.CreateTempSubdirectory("tools-tests-").FullName;
    readonly string _tools, _dat, _game, _base;
    readonly CancellationToken _ct = CancellationToken.None;

    public ToolsTests()
    {
        string stubs = StubsDirectory(), release = Path.Combine(_temp, "release");
        _tools = Path.Combine(release, "tools");
        // The processor script goes where PackRunner.ProcessorScript expects it under tools/.
        Place(Path.Combine(stubs, "tools", "rendition", "cookless_content_pack_v1.py"), PackRunner.ProcessorScript(_tools));
        Place(Path.Combine(stubs, "tools", "map", "map_pack.py"), Path.Combine(_tools, "map", "map_pack.py"));
        // The setup starts datpipe.exe itself; on Linux the shebang script runs under that name.
        string datpipe = Path.Combine(release, "datpipe", "datpipe.exe");
        Place(Path.Combine(stubs, "datpipe", "datpipe.py"), datpipe);
        // Without the execute bit, the copied script could not be started directly under the .exe
        // name.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(datpipe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        _dat = Directory.CreateDirectory(Path.Combine(_temp, "dat")).FullName;
        // Each dat file holds its own name as text, so no two have the same bytes.
        foreach (string name in Dats) File.WriteAllText(Path.Combine(_dat, name), name);
        _game = Directory.CreateDirectory(Path.Combine(release, "game")).FullName;
        _base = Directory.CreateDirectory(Path.Combine(_temp, "setup")).FullName;
    }

    public void Dispose() => Directory.Delete(_temp, recursive: true);

    [Fact]
    public async Task TheProcessorMarksItsFourStepsInOrder()
    {
        // Marks are recorded as "phase/total step status".
        var (rc, marks) = await RunProcessorAsync();
        Assert.Equal(0, rc);
        Assert.Equal(["1/4 validate start", "1/4 validate ok", "2/4 base start", "2/4 base ok",
                      "3/4 export start", "3/4 export ok", "4/4 place start", "4/4 place ok"], marks);
        // A successful run leaves manifest.json in the Cache folder passed to RunInPlaceAsync.
        Assert.True(File.Exists(Path.Combine(_temp, "Cache", "manifest.json")));
    }

    [Fact]
    public async Task AGameFolderWithoutItsDatsEndsWithTheProcessorsFailure()
    {
        File.Delete(Path.Combine(_dat, "client_highres.dat"));
        var (rc, marks) = await RunProcessorAsync();
        // Exit code 3 with marks that stop at "validate fail" shows that no later step started.
        Assert.Equal(3, rc);
        Assert.Equal(["1/4 validate start", "1/4 validate fail"], marks);
    }

    [Fact]
    public async Task ADownloadedMapIsActivatedAndARerunFindsItActive()
    {
        string served = Directory.CreateDirectory(Path.Combine(_temp, "served")).FullName;
        using var server = new FolderServer(served);
        // The manifest carries the identity observed from these dats, so it matches the source.
        byte[] pack = WriteArtifact(served, await ObservedAsync(), server.BaseUri.AbsoluteUri);
        string manifestUrl = server.BaseUri.AbsoluteUri + MapArtifactDownloader.OfflineManifestFileName;

        MapActivationResult first = await StageMapAsync(new StartOptions(), manifestUrl);
        // The first run activates the pack, and the active pack holds exactly the published bytes.
        Assert.True(first.Changed);
        Assert.Equal(MapArtifactDownloader.ActivePackPath(_game), first.ActivePackPath);
        Assert.Equal(pack, File.ReadAllBytes(first.ActivePackPath));

        MapActivationResult again = await StageMapAsync(new StartOptions(), manifestUrl);
        // A second run with the same manifest finds the pack already active and reports no change.
        Assert.False(again.Changed);
    }

    [Fact]
    public async Task AnOfflineImportStagesWithNoServer()
    {
        string import = Directory.CreateDirectory(Path.Combine(_temp, "import")).FullName;
        // The volume URLs are never fetched: the import folder holds the volumes.
        byte[] pack = WriteArtifact(import, await ObservedAsync(), "http://127.0.0.1:9/");
        // An import folder also sets aside the release's own manifest, which nothing serves here.
        var options = new StartOptions { MapImportDir = import };
        // Port 9 is never contacted: with MapImportDir set, the release manifest is set aside and
        // the volumes are read from the import folder.
        MapActivationResult active = await StageMapAsync(options, "http://127.0.0.1:9/release-map.json");
        Assert.True(active.Changed);
        Assert.Equal(pack, File.ReadAllBytes(active.ActivePackPath));
    }

    [Fact]
    public async Task ACatalogSelectsTheObservedIdentityAndRefusesOthers()
    {
        string served = Directory.CreateDirectory(Path.Combine(_temp, "served")).FullName;
        using var server = new FolderServer(served);
        // 64 'a' characters have the shape of a SHA-256 hex string but do not match the observed
        // identity.
        string observed = await ObservedAsync(), other = new string('a', 64);
        byte[] pack = WriteArtifact(served, observed, server.BaseUri.AbsoluteUri);
        string manifestUrl = server.BaseUri.AbsoluteUri + MapArtifactDownloader.OfflineManifestFileName;
        // The catalog beside the setup is found without any option.
        string catalog = Path.Combine(_base, MapArtifactSelector.CatalogFileName);
        // The catalog lists the other identity first; selection goes by the observed identity, not
        // by order.
        WriteCatalog(catalog, (other, "http://127.0.0.1:9/other.json"), (observed, manifestUrl));

        MapActivationResult active = await StageMapAsync(new StartOptions(), null);
        Assert.Equal(pack, File.ReadAllBytes(active.ActivePackPath));

        // With only the other identity listed, staging is refused with an "unsupported map source
        // identity" message.
        WriteCatalog(catalog, (other, manifestUrl));
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => StageMapAsync(new StartOptions(), null));
        Assert.Contains("unsupported map source identity", refused.Message);
    }

    [Fact]
    public async Task TheValidatorRefusesAPackItsIdentityDoesNotDescribe()
    {
        var validator = new MapPackProcessValidator("python3", Path.Combine(_tools, "map", "map_pack.py"));
        string pack = Path.Combine(_temp, "pack"), identity = Path.Combine(_temp, "identity.json");
        File.WriteAllBytes(pack, "a pack"u8.ToArray());
        // The identity document describes different bytes than the pack, so validation throws
        // InvalidDataException.
        File.WriteAllBytes(identity, IdentityDocument("another pack"u8.ToArray(), new string('b', 64)));
        await Assert.ThrowsAsync<InvalidDataException>(() => validator.ValidateAsync(pack, identity, _ct));
        // A pack it cannot read is a transient failure (21), not a verdict on the artifact.
        await Assert.ThrowsAsync<IOException>(
            () => validator.ValidateAsync(Path.Combine(_temp, "absent"), identity, _ct));
    }

    async Task<(int Rc, List<string> Marks)> RunProcessorAsync()
    {
        var runner = new PackRunner();
        var marks = new List<string>();
        // Adding under a lock keeps the list intact if the marker is raised from more than one
        // thread.
        runner.Marker += m => { lock (marks) marks.Add($"{m.Phase}/{m.Total} {m.Step} {m.Status}"); };
        int rc = await runner.RunInPlaceAsync("python3", _tools, _dat, Path.Combine(_temp, "Cache"), _ct);
        return (rc, marks);
    }

    // The map stage as MainWindow.StageMapAsync joins it, with the setup's folder at _base.
    async Task<MapActivationResult> StageMapAsync(StartOptions options, string? releaseMapManifest)
    {
        var validator = new MapPackProcessValidator("python3", Path.Combine(_tools, "map", "map_pack.py"));
        // An infinite timeout leaves cancellation to the token alone.
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        var activator = new MapArtifactActivator(validator, InstalledRuntimeActivation.Instance);
        // The steps run in a fixed order: recover any interrupted activation, apply the
        // release-manifest fallback, stage, then activate the staged pair.
        await activator.RecoverInterruptedAsync(_game, _ct);
        MapArtifactSelector.ApplyReleaseManifestFallback(options, _base, releaseMapManifest);
        var setup = new MapArtifactSetup(http, MapSourceIdentityProcess.DeferredForToolsDirectory(_tools), validator);
        // Progress reports are ignored.
        MapArtifactReady staged = await setup.StageConfiguredAsync(options, _base, _dat, _game, _ => { }, _ct);
        return await activator.ActivateAsync(staged, _game, _ct);
    }

    async Task<string> ObservedAsync() =>
        (await MapSourceIdentityProcess.ForToolsDirectory(_tools).ComputeAsync(_dat, _ct)).SourceIdentitySha256;

    // Publishes a tiny pair for the source into folder: the volumes under their offline names (the
    // pack in two) and map-artifact-manifest.json pointing at urlBase. Returns the pack.
    static byte[] WriteArtifact(string folder, string source, string urlBase)
    {
        // The pack is 96 random bytes split into volumes of 40 and 56; the identity document is a
        // single volume.
        byte[] pack = RandomNumberGenerator.GetBytes(96), identity = IdentityDocument(pack, source);
        var manifest = new MapArtifactManifest
        {
            Schema = MapArtifactDownloader.ManifestSchema, AssetId = MapArtifactDownloader.AssetId,
            SourceIdentitySha256 = source, MinimumMapFormat = 2, MaximumMapFormat = 2,
            Pack = Descriptor(folder, urlBase, "pack", pack, pack[..40], pack[40..]),
            Identity = Descriptor(folder, urlBase, "identity", identity, identity),
        };
        File.WriteAllText(Path.Combine(folder, MapArtifactDownloader.OfflineManifestFileName),
            JsonSerializer.Serialize(manifest));
        return pack;
    }

    /// <summary>
    /// Each volume is written under its offline name and given the URL urlBase plus that name, so
    /// the served folder and the URLs line up.
    /// </summary>
    static MapArtifactFile Descriptor(string folder, string urlBase, string role, byte[] whole, params byte[][] volumes) => new()
    {
        Bytes = whole.Length, Sha256 = Sha(whole),
        Volumes = volumes.Select((bytes, i) =>
        {
            string name = MapArtifactDownloader.OfflineVolumeFileName(role, i);
            File.WriteAllBytes(Path.Combine(folder, name), bytes);
            return new MapArtifactVolume { Bytes = bytes.Length, Sha256 = Sha(bytes), Url = urlBase + name };
        }).ToList(),
    };

    /// <summary>
    /// The identity document states the pack's length and hash, map format 2 as both minimum and
    /// maximum, and the source identity.
    /// </summary>
    static byte[] IdentityDocument(byte[] pack, string source) => JsonSerializer.SerializeToUtf8Bytes(new
    {
        schema = "soltedex.map-pack-identity.v1",
        pack = new { bytes = pack.Length, sha256 = Sha(pack) },
        runtime = new { minimum_map_format = 2, maximum_map_format = 2 },
        source_identity = new { sha256 = source },
    });

    static void WriteCatalog(string path, params (string Source, string Manifest)[] entries) =>
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            schema = MapArtifactSelector.CatalogSchema, assetId = "world-map",
            entries = entries.Select(e => new { sourceIdentitySha256 = e.Source, manifest = e.Manifest }),
        }));

    /// <summary>
    /// Lowercase hex of SHA-256, which gives the 64-character form used for hashes and identities
    /// here.
    /// </summary>
    static string Sha(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    static void Place(string from, string to)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        // File.Copy throws if the target exists; the fresh temp folder of each test keeps targets
        // new.
        File.Copy(from, to);
    }

    // The repo's stubs/ above the test's output folder, else above this source file (for an
    // artifacts path outside the repo).
    static string StubsDirectory([CallerFilePath] string source = "")
    {
        // The test's output folder is searched upward first, then the source file's folder; a
        // folder counts only if it has stubs/datpipe.
        foreach (string start in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(source)! })
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                if (Directory.Exists(Path.Combine(dir.FullName, "stubs", "datpipe")))
                    return Path.Combine(dir.FullName, "stubs");
        throw new DirectoryNotFoundException("no stubs/ folder above " + AppContext.BaseDirectory);
    }
}
