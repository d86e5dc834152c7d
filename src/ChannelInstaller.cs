using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ACSetupWizard;

/// <summary>A channel's release, its pointer verified and its release.json matched to the pointer.</summary>
public sealed record ReleasePlan(Uri BaseUri, ChannelPointer Pointer, PlayerReleaseManifest Release, byte[] ReleaseBytes);

/// <summary>An installed version whose files a new version may keep, link or take pieces from.</summary>
public sealed record InstallSeed(string Version, string VersionDirectory, PlayerReleaseManifest Release)
{
    public string? MapManifest => Release.MapManifest;
}

public sealed record DownloadSummary(int Kept, int Linked, int Fetched, long FetchedBytes, int PiecesReused, TimeSpan Elapsed)
{
    public string Rate => $"{FetchedBytes / 1e6 / Math.Max(Elapsed.TotalSeconds, 0.001):N1} MB/s";
}

/// <summary>
/// Installs a release from a signed channel: B/channels/{channel}/latest.json (+ .sig), B/releases/{version}/
/// release.json and updater.json, and B/objects/{sha256} with the files' and pieces' bytes.
/// </summary>
public sealed class ChannelInstaller(HttpClient http)
{
    /// <summary>How long a transfer may go without a byte before it fails.</summary>
    public static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);
    private const string DefaultChannel = "stable";
    private const int ProgressStep = 1 << 20;

    public event Action<long, long, string>? Progress;
    public event Action<string>? Note;

    // No overall timeout: a large file may take long, and every read is held to StallTimeout instead.
    public static HttpClient CreateHttpClient() =>
        new(new SocketsHttpHandler { ConnectTimeout = StallTimeout }) { Timeout = Timeout.InfiniteTimeSpan };

    public static string? PackagedChannelUrl() => ReadPackaged()?.ChannelUrl;

    public static double? PackagedDownloadGigabytes() => ReadPackaged()?.DownloadGigabytes;

    /// <summary>
    /// The explicit URL wins; else the packaged base (or the recorded one), on the page's choice, the recorded
    /// channel or the packaged channel, in that order.
    /// </summary>
    public static string ResolveChannelUrl(string? explicitUrl, string? packagedUrl, string root, string? choice)
    {
        if (explicitUrl != null) return explicitUrl;
        var settings = PlayerLayout.ReadUpdateSettings(root);
        var packaged = packagedUrl != null ? ParseChannelUrl(packagedUrl) : ((string Channel, Uri BaseUri)?)null;
        Uri? baseUri = packaged?.BaseUri ?? (settings?.BaseUrl is { } recorded ? new Uri(recorded) : null);
        if (baseUri == null)
            throw new SetupRefusalException("This setup names no release channel and no install here records one; " +
                                            "start it with --channel URL.");
        return ChannelUrl(baseUri, choice ?? settings?.Channel ?? packaged?.Channel);
    }

    public static (string Channel, Uri BaseUri) ParseChannelUrl(string channelUrl)
    {
        string[] segments = Uri.TryCreate(channelUrl, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https"
            ? uri.AbsolutePath.Split('/') : [];
        // .../channels/{channel}/latest.json
        if (segments.Length < 4 || segments[^1] != "latest.json" || segments[^3] != "channels" || segments[^2].Length == 0)
            throw new SetupRefusalException($"{channelUrl} is not a channel's address (…/channels/NAME/latest.json).");
        var baseUri = new UriBuilder(uri!) { Path = string.Join('/', segments[..^3]) + "/", Query = "", Fragment = "" }.Uri;
        return (Uri.UnescapeDataString(segments[^2]), baseUri);
    }

    public static string ChannelUrl(Uri baseUri, string? channel) =>
        Under(baseUri, $"channels/{Uri.EscapeDataString(channel ?? DefaultChannel)}/latest.json").AbsoluteUri;

    /// <summary>The given key, else the key packaged with this setup when the base is the packaged one.</summary>
    public static byte[] TrustedKey(Uri baseUri, byte[]? trustKey)
    {
        if (trustKey != null) return trustKey;
        if (ReadPackaged() is { ChannelUrl: { } url, TrustKey: { } key } && ParseChannelUrl(url).BaseUri == baseUri)
            return Convert.FromBase64String(key);
        throw new SetupRefusalException($"No key is known for the channel at {baseUri}; start the setup with --trust-key FILE.");
    }

    /// <summary>relativePath under directory; a path that leaves it (rooted, or through ..) is refused.</summary>
    public static string TargetPath(string directory, string? relativePath)
    {
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        if (string.IsNullOrEmpty(relativePath) || Path.IsPathRooted(relativePath)
            || Path.GetFullPath(Path.Combine(root, relativePath)) is not { } full
            || !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidDataException($"the release names a path outside its folder: {relativePath}");
        return full;
    }

    /// <summary>The installed version's release.json as a seed; null when it is absent or unreadable.</summary>
    public static InstallSeed? LoadSeed(string root, string version)
    {
        string directory = PlayerLayout.VersionDirectory(root, version);
        try { return new InstallSeed(version, directory, PlayerRelease.ParseRelease(File.ReadAllBytes(Path.Combine(directory, "release.json")))); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException) { return null; }
    }

    /// <summary>
    /// The bytes to fetch: files neither in place nor in the seed, less the pieces the seed holds. Sizes only
    /// (no hashing): it sizes the free-space check, and the download checks every byte.
    /// </summary>
    public static long MissingBytes(PlayerReleaseManifest release, string directory, InstallSeed? seed)
    {
        var index = new SeedIndex(seed);
        long missing = 0;
        foreach (var file in release.Files)
        {
            var target = new FileInfo(TargetPath(directory, file.Path));
            if ((target.Exists && target.Length == file.Size) || index.File(file.Sha256) != null) continue;
            missing += file.Pieces is { } pieces ? pieces.Where(p => index.Piece(p.Sha256) == null).Sum(p => p.Size) : file.Size;
        }
        return missing;
    }

    /// <summary>latest.json, its signature checked against the key.</summary>
    public async Task<ChannelPointer> FetchPointerAsync(string channelUrl, byte[] key, CancellationToken ct)
    {
        byte[] bytes = await GetBytesAsync(new Uri(channelUrl), ct);
        byte[] sig = await GetBytesAsync(new Uri(channelUrl + ".sig"), ct);
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(key, out _);
        if (!Convert.TryFromBase64String(Encoding.ASCII.GetString(sig).Trim(), sig, out int length)
            || !ecdsa.VerifyData(bytes, sig.AsSpan(0, length), HashAlgorithmName.SHA256))
            throw new InvalidDataException($"{channelUrl} is not signed by the channel's key");
        ChannelPointer? pointer;
        try { pointer = JsonSerializer.Deserialize<ChannelPointer>(bytes, PlayerRelease.Json); }
        catch (JsonException e) { throw new InvalidDataException($"{channelUrl} is not readable: {e.Message}"); }
        // The version becomes part of addresses and folder names, so it must be a plain version.
        if (!PlayerRelease.IsVersion(pointer?.Version))
            throw new InvalidDataException($"{channelUrl} names no release version");
        return pointer!;
    }

    /// <summary>The channel's release: the verified pointer and the release.json whose SHA-256 it gives.</summary>
    public async Task<ReleasePlan> FetchAsync(string channelUrl, byte[] key, CancellationToken ct)
    {
        var pointer = await FetchPointerAsync(channelUrl, key, ct);
        var (_, baseUri) = ParseChannelUrl(channelUrl);
        byte[] bytes = await GetReleaseFileAsync(baseUri, pointer.Version, "release.json", ct);
        if (!PlayerRelease.HashMatches(bytes, pointer.ReleaseSha256))
            throw new InvalidDataException($"release {pointer.Version}'s release.json does not match the channel's pointer");
        return new ReleasePlan(baseUri, pointer, PlayerRelease.ParseRelease(bytes), bytes);
    }

    public Task<byte[]> GetReleaseFileAsync(Uri baseUri, string? version, string name, CancellationToken ct)
    {
        if (!PlayerRelease.IsVersion(version)) throw new InvalidDataException("not a release version: " + version);
        return GetBytesAsync(Under(baseUri, $"releases/{version}/{name}"), ct);
    }

    /// <summary>
    /// Puts every file of the plan's release into directory: kept when in place, linked when the seed holds
    /// it, else built from the seed's pieces and the channel's objects.
    /// Each file is written beside its place and moved there only when its SHA-256 matches.
    /// </summary>
    public async Task<DownloadSummary> DownloadAsync(ReleasePlan plan, string directory, int maxParallelFiles,
                                                     CancellationToken ct, InstallSeed? seed = null)
    {
        var clock = Stopwatch.StartNew();
        var run = new Run(this, plan, new SeedIndex(seed), plan.Release.Files.Sum(f => f.Size));
        Note?.Invoke($"download: {plan.Release.Files.Count:N0} files, {run.Total / 1e6:N0} MB into {directory}" +
                     (seed == null ? "" : $", reusing what {seed.Version} holds"));
        await Parallel.ForEachAsync(plan.Release.Files,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, maxParallelFiles), CancellationToken = ct },
            (file, token) => new ValueTask(run.PlaceAsync(file, TargetPath(directory, file.Path), token)));
        return new DownloadSummary(run.Kept, run.Linked, run.Fetched, run.FetchedBytes, run.PiecesReused, clock.Elapsed);
    }

    // One download's state; counters are shared by the parallel files.
    private sealed class Run(ChannelInstaller owner, ReleasePlan plan, SeedIndex seed, long total)
    {
        public long Total => total;
        public int Kept, Linked, Fetched, PiecesReused;
        public long FetchedBytes;
        private long _done;

        public async Task PlaceAsync(ReleaseFile file, string target, CancellationToken ct)
        {
            if (await MatchesAsync(target, file, ct))
            {
                Interlocked.Increment(ref Kept);
                Advance(file.Size, file.Path);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            string partial = target + ".partial";
            if (seed.File(file.Sha256) is { } source)
            {
                PlayerLayout.LinkOrCopy(source.Path, partial);
                if (await MatchesAsync(partial, file, ct))
                {
                    File.Move(partial, target, overwrite: true);
                    Interlocked.Increment(ref Linked);
                    Advance(file.Size, file.Path);
                    return;
                }
                owner.Note?.Invoke($"{source.Path} no longer matches its release; downloading {file.Path}");
            }

            bool fetched = false;
            await using (var output = new FileStream(partial, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                if (file.Pieces is { } pieces)
                {
                    foreach (var piece in pieces)
                        if (!await FromSeedAsync(piece, output, file.Path, ct))
                        {
                            await FetchAsync(piece.Sha256, piece.Gzip, piece.StoredSize, piece.Size, output, file.Path, ct);
                            fetched = true;
                        }
                }
                else
                {
                    await FetchAsync(file.Sha256, file.Gzip, file.StoredSize, file.Size, output, file.Path, ct);
                    fetched = true;
                }
            }
            if (!await MatchesAsync(partial, file, ct))
            {
                File.Delete(partial);
                throw new InvalidDataException($"{file.Path}: the downloaded bytes do not match release {plan.Pointer.Version}");
            }
            File.Move(partial, target, overwrite: true);
            if (fetched) Interlocked.Increment(ref Fetched);
        }

        // Copies a piece from the seed's file at its offset; a piece that no longer matches is undone.
        private async Task<bool> FromSeedAsync(ReleasePiece piece, FileStream output, string? label, CancellationToken ct)
        {
            if (seed.Piece(piece.Sha256) is not { } at) return false;
            long start = output.Position;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var source = File.OpenRead(at.Path))
            {
                source.Position = at.Offset;
                var buffer = new byte[81920];
                for (long left = piece.Size; left > 0;)
                {
                    int n = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)), ct);
                    if (n == 0) break;
                    hash.AppendData(buffer, 0, n);
                    await output.WriteAsync(buffer.AsMemory(0, n), ct);
                    left -= n;
                }
            }
            if (!string.Equals(Convert.ToHexString(hash.GetHashAndReset()), piece.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                output.SetLength(start);
                output.Position = start;
                return false;
            }
            Interlocked.Increment(ref PiecesReused);
            Advance(piece.Size, label);
            return true;
        }

        // Streams one object into output (gunzipped when stored so); more than declared fails.
        private async Task FetchAsync(string? sha256, bool gzip, long storedSize, long size, Stream output,
                                            string? label, CancellationToken ct)
        {
            if (sha256 is not { Length: 64 } || !sha256.All(char.IsAsciiHexDigit))
                throw new InvalidDataException($"{label}: the release names no object for it");
            var url = Under(plan.BaseUri, "objects/" + sha256.ToLowerInvariant());
            long pending = 0;
            long wire = await owner.TransferAsync(url, gzip || storedSize > 0 ? storedSize : size, gzip, size, output, n =>
            {
                if ((pending += n) < ProgressStep) return;
                Advance(pending, label);
                pending = 0;
            }, ct);
            Advance(pending, label);
            Interlocked.Add(ref FetchedBytes, wire);
        }

        private void Advance(long bytes, string? label) =>
            owner.Progress?.Invoke(Interlocked.Add(ref _done, bytes), total, label ?? "");
    }

    // What a seed version holds: its files by SHA-256 and its pieces by SHA-256 with their offsets, counting only
    // files still present at their declared size.
    private sealed class SeedIndex
    {
        private readonly Dictionary<string, (string Path, long Offset)> _files = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, (string Path, long Offset)> _pieces = new(StringComparer.OrdinalIgnoreCase);

        public SeedIndex(InstallSeed? seed)
        {
            foreach (var file in seed?.Release.Files ?? [])
            {
                var path = new FileInfo(TargetPath(seed!.VersionDirectory, file.Path));
                if (!path.Exists || path.Length != file.Size) continue;
                if (file.Sha256 != null) _files.TryAdd(file.Sha256, (path.FullName, 0));
                long offset = 0;
                foreach (var piece in file.Pieces ?? [])
                {
                    if (piece.Sha256 != null) _pieces.TryAdd(piece.Sha256, (path.FullName, offset));
                    offset += piece.Size;
                }
            }
        }

        public (string Path, long Offset)? File(string? sha256) => sha256 != null && _files.TryGetValue(sha256, out var at) ? at : null;
        public (string Path, long Offset)? Piece(string? sha256) => sha256 != null && _pieces.TryGetValue(sha256, out var at) ? at : null;
    }

    private async Task<byte[]> GetBytesAsync(Uri url, CancellationToken ct)
    {
        var sink = new MemoryStream();
        await TransferAsync(url, long.MaxValue, gzip: false, long.MaxValue, sink, null, ct);
        return sink.ToArray();
    }

    // GETs url into output: at most `storedCap` bytes on the wire and `plainCap` once gunzipped, with no
    // StallTimeout spent waiting for a byte. Returns the bytes received.
    private async Task<long> TransferAsync(Uri url, long storedCap, bool gzip, long plainCap, Stream output,
                                           Action<int>? progress, CancellationToken ct)
    {
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        stall.CancelAfter(StallTimeout);
        try
        {
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, stall.Token);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"{url}: HTTP {(int)response.StatusCode}", null, response.StatusCode);
            if (response.Content.Headers.ContentLength > storedCap)
                throw new InvalidDataException($"{url} is longer than the release declares");
            var body = new CappedStream(await response.Content.ReadAsStreamAsync(stall.Token), storedCap, url, stall);
            await using Stream source = gzip ? new GZipStream(body, CompressionMode.Decompress) : body;
            var buffer = new byte[81920];
            long written = 0;
            for (int n; (n = await source.ReadAsync(buffer, stall.Token)) > 0;)
            {
                if ((written += n) > plainCap) throw new InvalidDataException($"{url} is longer than the release declares");
                await output.WriteAsync(buffer.AsMemory(0, n), stall.Token);
                progress?.Invoke(n);
            }
            return body.Count;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"{url}: no data for {StallTimeout.TotalSeconds:N0} s");
        }
    }

    // The response body, counted: past `cap` it fails, and every read restarts the stall clock.
    private sealed class CappedStream(Stream inner, long cap, Uri url, CancellationTokenSource stall) : Stream
    {
        public long Count { get; private set; }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            int n = await inner.ReadAsync(buffer, ct);
            stall.CancelAfter(StallTimeout);
            if ((Count += n) > cap) throw new InvalidDataException($"{url} is longer than the release declares");
            return n;
        }

        public override int Read(byte[] buffer, int offset, int count) =>
            ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
            ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();
        protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => Count; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    private static Task<bool> MatchesAsync(string path, ReleaseFile file, CancellationToken ct) =>
        MapArtifactDownloader.FileMatchesAsync(path, file.Size, file.Sha256 ?? "", ct);

    private static Uri Under(Uri baseUri, string relative) =>
        new(baseUri.AbsoluteUri.EndsWith('/') ? baseUri : new Uri(baseUri.AbsoluteUri + "/"), relative);

    // channel.json beside the exe: the channel, its key and the download's size the package was built for.
    private sealed record Packaged(string? ChannelUrl, string? TrustKey, double? DownloadGigabytes);

    private static Packaged? ReadPackaged()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "channel.json");
        return File.Exists(path) ? JsonSerializer.Deserialize<Packaged>(File.ReadAllBytes(path), PlayerRelease.Json) : null;
    }
}
