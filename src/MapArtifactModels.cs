using System.Text.Json.Serialization;

namespace ACSetupWizard;

/// <summary>A staged pack and its identity document, not yet active.</summary>
public sealed record MapArtifactStage(string PackPath, string IdentityPath);

/// <summary>One file of a map artifact: its length, hash and the volumes that make it up.</summary>
public sealed class MapArtifactFile
{
    [JsonPropertyName("bytes")] public long Bytes { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("volumes")] public List<MapArtifactVolume> Volumes { get; set; } = [];
}

/// <summary>One downloadable volume of a map artifact file.</summary>
public sealed class MapArtifactVolume
{
    [JsonPropertyName("bytes")] public long Bytes { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
}
