using System.Security.Cryptography;

namespace ACSetupWizard;

/// <summary>A release the recorded channel offers this install, with what the answer needs.</summary>
public sealed record UpdateOffer(
    ChannelPointer Pointer, OfferKind Kind, UpdateSettings Settings, string Current, string? CurrentChannel, Uri BaseUri);

/// <summary>The offer, or none, and in both cases why, for the check log.</summary>
public sealed record UpdateCheckResult(UpdateOffer? Offer, string Reason);

/// <summary>The launcher's question at each start: does the recorded channel offer another release?</summary>
public static class UpdateCheck
{
    /// <summary>How long the game's start may wait for the channel.</summary>
    public static readonly TimeSpan Budget = TimeSpan.FromSeconds(4);

    public static async Task<UpdateCheckResult> CheckAsync(string root, HttpClient http, TimeSpan budget, CancellationToken ct)
    {
        string? current = PlayerLayout.CurrentVersion(root);
        if (current == null) return new(null, $"nothing is installed in {root}");
        var settings = PlayerLayout.ReadUpdateSettings(root);
        if (settings?.BaseUrl == null) return new(null, $"no channel is recorded in {root}");

        var baseUri = new Uri(settings.BaseUrl);
        string channelUrl = ChannelInstaller.ChannelUrl(baseUri, settings.Channel);
        // A missing or malformed key throws: the caller notes it and the installed copy plays.
        byte[] key = ChannelInstaller.TrustedKey(baseUri,
            settings.TrustKey != null ? Convert.FromBase64String(settings.TrustKey) : null);
        ChannelPointer pointer;
        using (var within = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            within.CancelAfter(budget);
            try { pointer = await new ChannelInstaller(http).FetchPointerAsync(channelUrl, key, within.Token); }
            // The channel's own stall timeout is a slow answer too, when the budget is as long.
            catch (Exception e) when (e is TimeoutException
                || (e is OperationCanceledException && !ct.IsCancellationRequested))
            {
                return new(null, $"slow: {channelUrl} did not answer within {budget.TotalSeconds:0.#} s");
            }
            catch (HttpRequestException e)
            {
                return new(null, $"offline: {channelUrl} cannot be reached ({e.Message})");
            }
            // The pointer's signature does not verify with the recorded key, or the pointer is unreadable.
            catch (Exception e) when (e is InvalidDataException or CryptographicException)
            {
                return new(null, $"refused: {e.Message}");
            }
        }

        string version = pointer.Version!;   // FetchPointerAsync refuses a pointer without one
        string? currentChannel = PlayerLayout.CurrentChannel(root);
        // Following another channel than the installed version came from: any other version is
        // that channel's, older included.
        var kind = settings.Channel != currentChannel ? OfferKind.Switch : OfferKind.Update;
        if (version == current) return new(null, $"{current} is the {pointer.Channel} channel's release");
        if (version == settings.SkippedVersion) return new(null, $"{version} on {pointer.Channel} was skipped");
        if (kind == OfferKind.Update && PlayerRelease.CompareVersions(version, current) < 0)
            return new(null, $"{current} is newer than the {pointer.Channel} channel's {version}");
        return new(new UpdateOffer(pointer, kind, settings, current, currentChannel, baseUri),
            $"{pointer.Channel} offers {version} ({kind}) over {current}");
    }
}
