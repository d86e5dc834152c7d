// A stand-in for the release channel's server, written for this project's tests and local runs:
// it publishes a folder as a signed channel, in the layout the setup reads.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ChannelStandIn;

public sealed class ChannelPublisher
{
    private readonly string _base;
    private readonly ECDsa _key;

    public ChannelPublisher(string baseFolder, ECDsa? key = null)
    {
        _base = baseFolder;
        _key = key ?? ECDsa.Create(ECCurve.NamedCurves.nistP256);
    }

    public byte[] PublicKey => _key.ExportSubjectPublicKeyInfo();

    public void Publish(string channel, string version, string sourceFolder, long pieceSize = long.MaxValue,
                        string? mapManifest = null, string? updaterEntry = null, bool rehearsal = false)
    {
        var files = new JsonArray();
        bool pieced = false;
        long total = 0;
        // Ordinal order keeps release.json the same for the same folder.
        var paths = Directory.EnumerateFiles(sourceFolder, "*", SearchOption.AllDirectories)
            .Select(p => Path.GetRelativePath(sourceFolder, p).Replace('\\', '/'))
            .Order(StringComparer.Ordinal).ToList();
        var entries = new Dictionary<string, JsonObject>();
        foreach (string path in paths)
        {
            byte[] bytes = File.ReadAllBytes(Path.Combine(sourceFolder, path));
            var file = new JsonObject { ["path"] = path, ["size"] = bytes.LongLength, ["sha256"] = Sha(bytes) };
            if (bytes.LongLength > pieceSize)
            {
                pieced = true;
                var pieces = new JsonArray();
                long stored = 0;
                for (long at = 0; at < bytes.LongLength; at += pieceSize)
                {
                    var piece = Store(bytes.AsSpan((int)at, (int)Math.Min(pieceSize, bytes.LongLength - at)).ToArray());
                    stored += (long)piece["stored_size"]!;
                    pieces.Add(piece);
                }
                file["gzip"] = false;
                file["stored_size"] = stored;
                file["pieces"] = pieces;
            }
            else
            {
                var whole = Store(bytes);
                file["gzip"] = whole["gzip"]!.DeepClone();
                file["stored_size"] = whole["stored_size"]!.DeepClone();
            }
            total += bytes.LongLength;
            entries[path] = file;
            files.Add(file);
        }

        string releaseFolder = Path.Combine(_base, "releases", version);
        Directory.CreateDirectory(releaseFolder);
        byte[] release = Json(new JsonObject
        {
            ["format"] = pieced ? 2 : 1, ["version"] = version, ["map_manifest"] = mapManifest,
            ["rehearsal"] = rehearsal, ["size_bytes"] = total, ["files"] = files,
        });
        File.WriteAllBytes(Path.Combine(releaseFolder, "release.json"), release);

        string? updaterSha = null;
        if (updaterEntry != null)
        {
            // The updater's files are the release's files in the entry's own folder.
            string entry = updaterEntry.Replace('\\', '/');
            string folder = entry.Contains('/') ? entry[..(entry.LastIndexOf('/') + 1)] : "";
            var updaterFiles = new JsonArray(paths.Where(p => p.StartsWith(folder, StringComparison.Ordinal))
                .Select(p => (JsonNode)entries[p].DeepClone()).ToArray());
            byte[] updater = Json(new JsonObject
            {
                ["format"] = updaterFiles.Any(f => f!["pieces"] != null) ? 2 : 1, ["version"] = version,
                ["entry"] = entry, ["files"] = updaterFiles,
            });
            File.WriteAllBytes(Path.Combine(releaseFolder, "updater.json"), updater);
            updaterSha = Sha(updater);
        }

        string channelFolder = Path.Combine(_base, "channels", channel);
        Directory.CreateDirectory(channelFolder);
        byte[] pointer = Json(new JsonObject
        {
            ["channel"] = channel, ["version"] = version, ["release_sha256"] = Sha(release),
            ["published"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"), ["rehearsal"] = rehearsal,
            ["updater"] = updaterSha,
        });
        File.WriteAllBytes(Path.Combine(channelFolder, "latest.json"), pointer);
        File.WriteAllText(Path.Combine(channelFolder, "latest.json.sig"), Convert.ToBase64String(_key.SignData(pointer, HashAlgorithmName.SHA256)));
    }

    // Writes one object (gzip when that is smaller) and returns its sha256, size, gzip and stored_size.
    private JsonObject Store(byte[] bytes)
    {
        string sha = Sha(bytes);
        var packed = new MemoryStream();
        using (var gz = new GZipStream(packed, CompressionLevel.Optimal, leaveOpen: true)) gz.Write(bytes);
        bool gzip = packed.Length < bytes.LongLength;
        byte[] stored = gzip ? packed.ToArray() : bytes;
        string objects = Path.Combine(_base, "objects");
        Directory.CreateDirectory(objects);
        File.WriteAllBytes(Path.Combine(objects, sha), stored);
        return new JsonObject { ["sha256"] = sha, ["size"] = bytes.LongLength, ["gzip"] = gzip, ["stored_size"] = stored.LongLength };
    }

    private static string Sha(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    private static byte[] Json(JsonObject node) =>
        Encoding.UTF8.GetBytes(node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
}
