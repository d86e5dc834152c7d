/*
 * Exercises the channel's publish-and-install path from end to end. Each test publishes a release
 * into a temporary base folder with ChannelPublisher and serves that folder over loopback through
 * FolderServer. ChannelInstaller then fetches the signed pointer and places files under a version
 * directory in Root. The fixture's one key signs every publish, and its public half is what
 * FetchAsync checks against, so any edit to release.json, the pointer or an object on disk shows
 * up as a refusal. The last two tests check path confinement and channel URL resolution, which
 * need no server.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using ACSetupWizard;
using ChannelStandIn;
using Xunit;

namespace ACSetupWizard.Tests;

public sealed class ChannelTests : IDisposable
{
    /// <summary>
    /// With Release(), big.bin's 2500 bytes split into pieces of 1000, 1000 and 500, hence the
    /// three pieces expected below; the 600-byte whole.bin stays a single object.
    /// </summary>
    private const long PieceSize = 1000;
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, server port
    /// and key, and Dispose removes the folder again.
    /// </summary>
    private readonly string _temp = Directory.CreateTempSubdirectory("chan-").FullName;
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly ChannelPublisher _publisher;
    private readonly FolderServer _server;
    private readonly HttpClient _http = ChannelInstaller.CreateHttpClient();
    private readonly ChannelInstaller _installer;

    public ChannelTests()
    {
        Directory.CreateDirectory(Base);
        _publisher = new ChannelPublisher(Base, _key);
        _server = new FolderServer(Base);
        _installer = new ChannelInstaller(_http);
    }

    public void Dispose()
    {
        // The server is closed before the folder it serves is deleted.
        _server.Dispose();
        _http.Dispose();
        _key.Dispose();
        Directory.Delete(_temp, recursive: true);
    }

    /// <summary>
    /// Base is what the publisher writes and the server serves, and Root is the player's install
    /// root; installs reach Base only over HTTP.
    /// </summary>
    private string Base => Path.Combine(_temp, "B");
    private string Root => Path.Combine(_temp, "root");
    /// <summary>
    /// Every Publish call below targets "stable", so this one pointer URL always names the newest
    /// publish.
    /// </summary>
    private string Url => ChannelInstaller.ChannelUrl(_server.BaseUri, "stable");

    // A whole file (random, so stored plain), a gzip file and a file of three pieces.
    private static Dictionary<string, byte[]> Release() => new()
    {
        ["game/whole.bin"] = RandomNumberGenerator.GetBytes(600),
        ["game/text.txt"] = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("a line of text\n", 60))),
        ["game/big.bin"] = RandomNumberGenerator.GetBytes(2500),
    };

    private void Publish(string version, Dictionary<string, byte[]> files, string? updater = null)
    {
        // Each version gets its own src-<version> folder, so one publish never picks up another
        // version's source files.
        string source = Path.Combine(_temp, "src-" + version);
        foreach (var (path, bytes) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(source, path))!);
            File.WriteAllBytes(Path.Combine(source, path), bytes);
        }
        _publisher.Publish("stable", version, source, PieceSize, updaterEntry: updater);
    }

    private static void AssertInPlace(Dictionary<string, byte[]> files, string dir)
    {
        // Compares byte for byte and only the listed files; other files in dir are not checked.
        foreach (var (path, bytes) in files) Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(dir, path)));
    }

    [Fact]
    public async Task FreshInstallPlacesEveryFile()
    {
        var files = Release();
        Publish("1.0", files);

        // FetchAsync checks the pointer against the publisher's public key and returns a plan that
        // holds the parsed release and its raw bytes.
        var plan = await _installer.FetchAsync(Url, _publisher.PublicKey, default);
        string dir = PlayerLayout.VersionDirectory(Root, "1.0");
        var summary = await _installer.DownloadAsync(plan, dir, 4, default);

        AssertInPlace(files, dir);
        // text.txt is 60 copies of one line, so it compresses well and is expected to be stored
        // gzipped.
        Assert.True(plan.Release.Files.Single(f => f.Path == "game/text.txt").Gzip);
        Assert.Equal(3, plan.Release.Files.Single(f => f.Path == "game/big.bin").Pieces!.Count);
        // A fresh directory with no seed gives nothing kept, nothing linked and no reused pieces,
        // only three fetched files.
        Assert.Equal((0, 0, 3, 0), (summary.Kept, summary.Linked, summary.Fetched, summary.PiecesReused));
        // FetchedBytes counts stored sizes, so the gzipped file counts at its compressed length.
        Assert.Equal(plan.Release.Files.Sum(f => f.StoredSize), summary.FetchedBytes);
    }

    [Fact]
    public async Task SecondVersionReusesTheFirst()
    {
        var first = Release();
        Publish("1.0", first);
        var plan1 = await _installer.FetchAsync(Url, _publisher.PublicKey, default);
        await _installer.DownloadAsync(plan1, PlayerLayout.VersionDirectory(Root, "1.0"), 4, default);
        // Recording 1.0's release manifest in Root is what lets LoadSeed find 1.0 as a seed for
        // the next version.
        PlayerLayout.WriteReleaseManifest(Root, "1.0", plan1.ReleaseBytes);

        // 2.0 changes big.bin's middle piece and adds a file an earlier run already placed.
        var second = new Dictionary<string, byte[]>(first) { ["game/new.txt"] = "new"u8.ToArray() };
        // The spread makes a new array, so editing 2.0's big.bin leaves 1.0's bytes untouched.
        second["game/big.bin"] = [.. first["game/big.bin"]];
        // Bytes 1000 to 1999 are exactly piece 1 at PieceSize 1000, so pieces 0 and 2 keep the
        // same hashes as in 1.0.
        RandomNumberGenerator.Fill(second["game/big.bin"].AsSpan(1000, 1000));
        Publish("2.0", second);
        var plan2 = await _installer.FetchAsync(Url, _publisher.PublicKey, default);
        string dir = PlayerLayout.VersionDirectory(Root, "2.0");
        // new.txt is written before the download so that the installer finds it already in place
        // and counts it as kept.
        Directory.CreateDirectory(Path.Combine(dir, "game"));
        File.WriteAllBytes(Path.Combine(dir, "game/new.txt"), second["game/new.txt"]);

        var seed = ChannelInstaller.LoadSeed(Root, "1.0");
        // With the seed, only big.bin's changed 1000-byte middle piece is missing: whole.bin and
        // text.txt come from 1.0, new.txt is in place, and pieces 0 and 2 are reused.
        Assert.Equal(1000, ChannelInstaller.MissingBytes(plan2.Release, dir, seed));
        var summary = await _installer.DownloadAsync(plan2, dir, 4, default, seed);

        AssertInPlace(second, dir);
        // Kept 1 is new.txt, Linked 2 are whole.bin and text.txt from 1.0, Fetched 1 is big.bin,
        // and PiecesReused 2 are its first and last pieces.
        Assert.Equal((1, 2, 1, 2), (summary.Kept, summary.Linked, summary.Fetched, summary.PiecesReused));
        Assert.Equal(plan2.Release.Files.Single(f => f.Path == "game/big.bin").Pieces![1].StoredSize, summary.FetchedBytes);
    }

    [Fact]
    public async Task RefusesWhatDoesNotMatch()
    {
        Publish("1.0", Release());
        // A key that did not sign the pointer makes FetchAsync throw InvalidDataException.
        using (var other = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            await Assert.ThrowsAsync<InvalidDataException>(() => _installer.FetchAsync(Url, other.ExportSubjectPublicKeyInfo(), default));

        // An object whose bytes are not its hash, then one longer than declared: nothing is placed.
        var plan = await _installer.FetchAsync(Url, _publisher.PublicKey, default);
        var whole = plan.Release.Files.Single(f => f.Path == "game/whole.bin");
        string dir = Path.Combine(_temp, "install");
        // 600 bytes matches the declared size but not the hash; 601 is one byte longer than
        // declared. Each is refused, and the target file is never created.
        foreach (int size in new[] { 600, 601 })
        {
            // Objects are stored under Base/objects by their SHA-256, so this replaces exactly the
            // object served for whole.bin.
            File.WriteAllBytes(Path.Combine(Base, "objects", whole.Sha256!), RandomNumberGenerator.GetBytes(size));
            await Assert.ThrowsAsync<InvalidDataException>(() => _installer.DownloadAsync(plan, dir, 4, default));
            Assert.False(File.Exists(Path.Combine(dir, "game/whole.bin")));
        }

        // One appended space changes release.json's hash, so the still validly signed pointer's
        // release_sha256 no longer matches it.
        File.AppendAllText(Path.Combine(Base, "releases/1.0/release.json"), " ");
        await Assert.ThrowsAsync<InvalidDataException>(() => _installer.FetchAsync(Url, _publisher.PublicKey, default));
    }

    [Fact]
    public async Task NewerFormatNeedsANewerSetup()
    {
        Publish("1.0", Release());
        // release.json made format 3, and the pointer signed again for it.
        string releasePath = Path.Combine(Base, "releases/1.0/release.json");
        // The replace depends on the publisher writing "format": 2 with exactly that spacing.
        byte[] release = Encoding.UTF8.GetBytes(File.ReadAllText(releasePath).Replace("\"format\": 2", "\"format\": 3"));
        File.WriteAllBytes(releasePath, release);
        string pointerPath = Path.Combine(Base, "channels/stable/latest.json");
        var pointer = JsonNode.Parse(File.ReadAllText(pointerPath))!;
        // The hash is recomputed and the pointer signed again, so that only the format check is
        // left to fail.
        pointer["release_sha256"] = Convert.ToHexStringLower(SHA256.HashData(release));
        byte[] signed = Encoding.UTF8.GetBytes(pointer.ToJsonString());
        File.WriteAllBytes(pointerPath, signed);
        // The .sig file beside the pointer holds a base64 ECDSA signature over SHA-256 of the
        // pointer's exact bytes.
        File.WriteAllText(pointerPath + ".sig", Convert.ToBase64String(_key.SignData(signed, HashAlgorithmName.SHA256)));

        var e = await Assert.ThrowsAsync<NewerSetupNeededException>(() => _installer.FetchAsync(Url, _publisher.PublicKey, default));
        Assert.Contains("newer setup is needed", e.Message);
    }

    [Fact]
    public async Task StagesTheReleasesUpdater()
    {
        var files = new Dictionary<string, byte[]>(Release())
        {
            ["setup/SelvaNor.exe"] = RandomNumberGenerator.GetBytes(300),
            ["setup/helper.dll"] = RandomNumberGenerator.GetBytes(200),
        };
        Publish("1.0", files, updater: "setup/SelvaNor.exe");

        // Only the signed pointer is fetched here; StageAsync uses it to stage the release's
        // updater.
        var pointer = await _installer.FetchPointerAsync(Url, _publisher.PublicKey, default);
        var (entry, summary) = await UpdateHandoff.StageAsync(_installer, _server.BaseUri, pointer, Root, null, default);

        string staged = UpdateHandoff.StagingDirectory(Root, "1.0");
        Assert.Equal(Path.Combine(staged, "setup", "SelvaNor.exe"), entry);
        AssertInPlace(files.Where(f => f.Key.StartsWith("setup/")).ToDictionary(), staged);
        // Only files under setup/ are staged; no game folder is created.
        Assert.False(Directory.Exists(Path.Combine(staged, "game")));
        // Fetched 2 counts the two setup files and nothing from game/.
        Assert.Equal(2, summary.Fetched);
    }

    [Fact]
    public void TargetPathStaysInsideItsFolder()
    {
        // A relative path with "/" separators is joined under the folder using the platform's
        // separator.
        Assert.Equal(Path.Combine(_temp, "game", "a.txt"), ChannelInstaller.TargetPath(_temp, "game/a.txt"));
        // Parent escapes, a rooted path and the empty string are each refused.
        foreach (string path in new[] { "../a.txt", "game/../../a.txt", Path.Combine(Root, "a.txt"), "" })
            Assert.Throws<InvalidDataException>(() => ChannelInstaller.TargetPath(_temp, path));
    }

    [Fact]
    public void ResolveChannelUrlPrefersTheExplicitThenThePagesChoice()
    {
        // Port 1 is never contacted, since ResolveChannelUrl only builds strings.
        const string packaged = "http://127.0.0.1:1/channels/stable/latest.json";
        // An explicit URL wins; otherwise a channel choice swaps the channel segment of the
        // packaged URL; otherwise the packaged URL is used; with none of these it refuses.
        Assert.Equal(Url, ChannelInstaller.ResolveChannelUrl(Url, packaged, Root, "beta"));
        Assert.Equal("http://127.0.0.1:1/channels/beta/latest.json", ChannelInstaller.ResolveChannelUrl(null, packaged, Root, "beta"));
        Assert.Equal(packaged, ChannelInstaller.ResolveChannelUrl(null, packaged, Root, null));
        Assert.Throws<SetupRefusalException>(() => ChannelInstaller.ResolveChannelUrl(null, null, Root, null));

        // With no packaged channel, the recorded base and channel.
        PlayerLayout.WriteUpdateSettings(Root, new UpdateSettings("beta", "http://127.0.0.1:2/mirror/", null, null));
        Assert.Equal("http://127.0.0.1:2/mirror/channels/beta/latest.json", ChannelInstaller.ResolveChannelUrl(null, null, Root, null));
        // A chosen channel overrides the recorded one while the recorded base is kept.
        Assert.Equal("http://127.0.0.1:2/mirror/channels/stable/latest.json", ChannelInstaller.ResolveChannelUrl(null, null, Root, "stable"));
    }
}
