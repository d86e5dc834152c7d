// A stand-in for the release channel's server, written for this project's tests and local runs.
//   publish BASE CHANNEL VERSION SOURCE [--piece-size N] [--map-manifest M] [--updater ENTRY] [--key PRIVATE.pem]
//   serve FOLDER [--port N]
using System.Security.Cryptography;
using ChannelStandIn;

const string Usage = "usage: publish BASE CHANNEL VERSION SOURCE [--piece-size N] [--map-manifest M] [--updater ENTRY] " +
                     "[--key PRIVATE.pem]\n       serve FOLDER [--port N]";

var positional = new List<string>();
var options = new Dictionary<string, string>();
for (int i = 0; i < args.Length; i++)
{
    if (args[i].StartsWith("--"))
    {
        if (i + 1 >= args.Length) { Console.Error.WriteLine(Usage); return 2; }
        options[args[i]] = args[++i];
    }
    else positional.Add(args[i]);
}

if (positional is ["publish", var baseFolder, var channel, var version, var source])
{
    // The key is kept as PEM files: the private key to publish again, the public key for --trust-key.
    string keyPath = options.GetValueOrDefault("--key", "channel-key.pem");
    string publicPath = Path.ChangeExtension(keyPath, ".pub.pem");
    var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    if (File.Exists(keyPath)) key.ImportFromPem(File.ReadAllText(keyPath));
    else
    {
        File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
        File.WriteAllText(publicPath, key.ExportSubjectPublicKeyInfoPem());
        Console.WriteLine($"new key pair: {keyPath}, {publicPath}");
    }
    new ChannelPublisher(baseFolder, key).Publish(channel, version, source,
        options.TryGetValue("--piece-size", out var size) ? long.Parse(size) : long.MaxValue,
        options.GetValueOrDefault("--map-manifest"), options.GetValueOrDefault("--updater"));
    Console.WriteLine($"published {version} on {channel}: {Path.Combine(baseFolder, "channels", channel, "latest.json")}");
    return 0;
}
if (positional is ["serve", var folder])
{
    using var server = new FolderServer(folder, options.TryGetValue("--port", out var port) ? int.Parse(port) : 0);
    Console.WriteLine($"serving {Path.GetFullPath(folder)} at {server.BaseUri} (Ctrl+C stops)");
    var stop = new TaskCompletionSource();
    Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
    await stop.Task;
    return 0;
}
Console.Error.WriteLine(Usage);
return 2;
