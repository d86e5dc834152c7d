using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ACSetupWizard;

/// <summary>The release channel's rules that need no network: keys, versions and manifests.</summary>
public static class PlayerRelease
{
    // The formats this setup reads: 1 = whole files only, 2 = pieces too.
    private const int NewestFormat = 2;

    internal static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    /// <summary>A key file (PEM "PUBLIC KEY" or the DER itself) as SubjectPublicKeyInfo DER.</summary>
    public static byte[] ReadPublicKey(byte[] keyFile)
    {
        using var ecdsa = ECDsa.Create();
        try
        {
            string text = Encoding.ASCII.GetString(keyFile);
            if (text.Contains("-----BEGIN", StringComparison.Ordinal)) ecdsa.ImportFromPem(text);
            else ecdsa.ImportSubjectPublicKeyInfo(keyFile, out _);
        }
        catch (Exception e) when (e is CryptographicException or ArgumentException)
        {
            throw new InvalidDataException("the trust key is not an ECDSA public key (PEM or DER): " + e.Message);
        }
        return ecdsa.ExportSubjectPublicKeyInfo();
    }

    /// <summary>Compares dot-separated numbers part by part; a missing part counts as 0.</summary>
    public static int CompareVersions(string a, string b)
    {
        string[] x = a.Split('.'), y = b.Split('.');
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            // Compared as digit strings (length first), so no part can overflow a number type.
            string p = i < x.Length ? x[i].TrimStart('0') : "", q = i < y.Length ? y[i].TrimStart('0') : "";
            int c = p.Length != q.Length ? p.Length.CompareTo(q.Length) : string.CompareOrdinal(p, q);
            if (c != 0) return Math.Sign(c);
        }
        return 0;
    }

    public static bool IsVersion(string? version) =>
        !string.IsNullOrEmpty(version) && version.Split('.').All(part => part.Length > 0 && part.All(char.IsAsciiDigit));

    /// <summary>updater.json, checked against the SHA-256 the signed pointer gives it.</summary>
    public static UpdaterManifest ParseUpdater(byte[] bytes, ChannelPointer pointer)
    {
        if (!HashMatches(bytes, pointer.Updater))
            throw new InvalidDataException($"release {pointer.Version}'s updater.json does not match the channel's pointer");
        var updater = Parse<UpdaterManifest>(bytes, "updater.json");
        return updater.Files is null ? throw new InvalidDataException("updater.json lists no files") : updater;
    }

    internal static PlayerReleaseManifest ParseRelease(byte[] bytes)
    {
        var release = Parse<PlayerReleaseManifest>(bytes, "release.json");
        return release.Files is null ? throw new InvalidDataException("release.json lists no files") : release;
    }

    internal static bool HashMatches(byte[] bytes, string? sha256) =>
        string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), sha256, StringComparison.OrdinalIgnoreCase);

    // The format is read before the rest, so a newer manifest says so instead of failing on a field.
    private static T Parse<T>(byte[] bytes, string name) where T : class
    {
        try
        {
            using (var document = JsonDocument.Parse(bytes))
            {
                if (document.RootElement.TryGetProperty("format", out var format) && format.GetInt32() > NewestFormat)
                    throw new NewerSetupNeededException($"{name} is format {format.GetInt32()}, newer than this setup " +
                        $"reads: a newer setup is needed (download it again from the Mattekar page).");
            }
            return JsonSerializer.Deserialize<T>(bytes, Json) ?? throw new InvalidDataException(name + " is empty");
        }
        catch (Exception e) when (e is JsonException or FormatException or InvalidOperationException)
        {
            throw new InvalidDataException($"{name} is not readable: {e.Message}");
        }
    }
}
