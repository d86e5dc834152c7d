using System.Text.Json.Serialization;

namespace ACSetupWizard;

/// <summary>Exact JSON schema for the release's map catalog.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class MapArtifactCatalog
{
    /// <summary>Versioned schema exactly selected by the wizard.</summary>
    [JsonPropertyName("schema")]
    public string Schema { get; set; } = "";

    /// <summary>Must identify the map pair.</summary>
    [JsonPropertyName("assetId")]
    public string AssetId { get; set; } = "";

    /// <summary>Source-identity to manifest rows.</summary>
    [JsonPropertyName("entries")]
    public List<MapArtifactCatalogEntry> Entries { get; set; } = [];

    /// <summary>Last URL after HTTP redirects, or the full local path.</summary>
    [JsonIgnore]
    public string ResolvedSource { get; set; } = "";
}

/// <summary>One exact retail-source identity and declared artifact manifest location.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class MapArtifactCatalogEntry
{
    /// <summary>SHA-256 source identity digest.</summary>
    [JsonPropertyName("sourceIdentitySha256")]
    public string SourceIdentitySha256 { get; set; } = "";

    /// <summary>Canonical HTTPS URL or catalog-relative filesystem path.</summary>
    [JsonPropertyName("manifest")]
    public string Manifest { get; set; } = "";
}
