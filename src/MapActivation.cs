/*
 * Defines the data types for map activation: a result record, a rollback record of map format plus
 * pack and identity sizes and SHA-256 hashes, and a journal that System.Text.Json serializes under
 * fixed camelCase names. Deserializing a journal fails if the JSON omits any required property or
 * has one not declared here.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ACSetupWizard;

public sealed record MapActivationResult(
    bool Changed,
    bool RecoveredInterruptedTransaction,
    bool RecoveryCleanupPending,
    string ActivePackPath,
    string ActiveIdentityPath);

/// <summary>
/// Holds a map format with the byte length and SHA-256 hash of both a pack and an identity file.
/// </summary>
internal sealed record MapRollbackPair(
    int MapFormat,
    long PackBytes,
    string PackSha256,
    long IdentityBytes,
    string IdentitySha256);

/// <summary>
/// Disallow makes deserialization throw on an unknown JSON property instead of silently skipping
/// it.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed class MapActivationJournal
{
    [JsonPropertyName("schema")]
    public required string Schema { get; set; }

    [JsonPropertyName("transactionId")]
    public required string TransactionId { get; set; }

    [JsonPropertyName("state")]
    public required string State { get; set; }

    /// <summary>
    /// With the C# required modifier, deserialization throws when the JSON lacks this member, even
    /// though false is a valid value.
    /// </summary>
    [JsonPropertyName("hadActive")]
    public required bool HadActive { get; set; }

    [JsonPropertyName("packBytes")]
    public required long PackBytes { get; set; }

    [JsonPropertyName("packSha256")]
    public required string PackSha256 { get; set; }

    [JsonPropertyName("identityBytes")]
    public required long IdentityBytes { get; set; }

    [JsonPropertyName("identitySha256")]
    public required string IdentitySha256 { get; set; }

    [JsonPropertyName("sourceIdentitySha256")]
    public required string SourceIdentitySha256 { get; set; }

    [JsonPropertyName("minimumMapFormat")]
    public required int MinimumMapFormat { get; set; }

    [JsonPropertyName("maximumMapFormat")]
    public required int MaximumMapFormat { get; set; }

    /// <summary>
    /// The five previous* members hold the same values as MapRollbackPair, which are a format, two
    /// sizes and two hashes.
    /// </summary>
    [JsonPropertyName("previousMapFormat")]
    public required int PreviousMapFormat { get; set; }

    [JsonPropertyName("previousPackBytes")]
    public required long PreviousPackBytes { get; set; }

    [JsonPropertyName("previousPackSha256")]
    public required string PreviousPackSha256 { get; set; }

    [JsonPropertyName("previousIdentityBytes")]
    public required long PreviousIdentityBytes { get; set; }

    [JsonPropertyName("previousIdentitySha256")]
    public required string PreviousIdentitySha256 { get; set; }
}
