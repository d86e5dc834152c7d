/*
 * Tests for UpdateCheck.CheckAsync against a local FolderServer that serves what a
 * ChannelPublisher writes. The constructor records an installed 1.0.0 on stable and points the
 * channel at the server with the publisher's key. Each Check call makes a new client and runs
 * under a two-second budget. The tests cover an update offer, a skipped version, versions that are
 * not newer, a channel switch to an older version, and three failures that must end within the
 * budget and give no offer.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ACSetupWizard;
using ChannelStandIn;
using Xunit;

public sealed class UpdateCheckTests : IDisposable
{
    /// <summary>
    /// The budget passed to CheckAsync; the failure test allows one more second on top of it.
    /// </summary>
    private static readonly TimeSpan TestBudget = TimeSpan.FromSeconds(2);
    private readonly string _temp = Path.Combine(Path.GetTempPath(), "update-check-" + Guid.NewGuid().ToString("N"));
    private readonly ChannelPublisher _publisher;
    private readonly FolderServer _server;
    private readonly string _root;
    private readonly string _source;

    public UpdateCheckTests()
    {
        _root = Path.Combine(_temp, "root");
        _source = Path.Combine(_temp, "source");
        Directory.CreateDirectory(_source);
        File.WriteAllText(Path.Combine(_source, "Mattekar.exe"), "front door");
        string channel = Path.Combine(_temp, "channel");
        _publisher = new ChannelPublisher(channel);
        _server = new FolderServer(channel);
        // Installed: 1.0.0 from stable, the channel recorded as stable.
        PlayerLayout.WriteCurrent(_root, "stable", "1.0.0", null);
        // The publisher's own key is recorded, so signatures from this channel verify.
        PlayerLayout.RecordChannel(_root, _server.BaseUri, "stable", _publisher.PublicKey, "D");
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_temp, recursive: true);
    }

    private async Task<UpdateCheckResult> Check()
    {
        // A new client per check, disposed afterwards.
        using var http = ChannelInstaller.CreateHttpClient();
        return await UpdateCheck.CheckAsync(_root, http, TestBudget, CancellationToken.None);
    }

    [Fact]
    public async Task TheRecordedChannelOffersOnlyANewerVersionNotSkipped()
    {
        // 1.1.0 is newer than the installed 1.0.0 on the same channel, so it is offered as an
        // Update.
        _publisher.Publish("stable", "1.1.0", _source);
        var offer = (await Check()).Offer!;
        Assert.Equal(("1.1.0", OfferKind.Update, "1.0.0", "stable"),
            (offer.Pointer.Version, offer.Kind, offer.Current, offer.CurrentChannel));
        Assert.Equal(_server.BaseUri, offer.BaseUri);

        // The offer's settings are saved with SkippedVersion set to 1.1.0, so the same version is
        // no longer offered.
        PlayerLayout.WriteUpdateSettings(_root, offer.Settings with { SkippedVersion = "1.1.0" });
        Assert.Null((await Check()).Offer);

        // Publishing 1.0.0 (equal) and then 0.9.0 (older) each leaves no offer.
        foreach (var notNewer in new[] { "1.0.0", "0.9.0" })
        {
            _publisher.Publish("stable", notNewer, _source);
            Assert.Null((await Check()).Offer);
        }
    }

    [Fact]
    public async Task AnotherRecordedChannelOffersASwitchEvenToAnOlderVersion()
    {
        // Recording beta, with no key, while the installed channel is still stable turns even the
        // older 0.9.0 into a Switch offer.
        PlayerLayout.RecordChannel(_root, _server.BaseUri, "beta", null, "D");
        _publisher.Publish("beta", "0.9.0", _source);
        var offer = (await Check()).Offer!;
        Assert.Equal(("0.9.0", OfferKind.Switch, "beta", "stable"),
            (offer.Pointer.Version, offer.Kind, offer.Settings.Channel, offer.CurrentChannel));
    }

    /// <summary>
    /// The first value picks which part of the recorded channel the test breaks; the second is the
    /// prefix expected before the colon in Reason.
    /// </summary>
    public static TheoryData<string, string> Failures => new()
    {
        { "closed port", "offline" },
        { "silent port", "slow" },
        { "another key", "refused" },   // its signature does not verify
    };

    [Theory]
    [MemberData(nameof(Failures))]
    public async Task AChannelThatFailsGivesNoOfferWithinTheBudget(string channel, string reason)
    {
        _publisher.Publish("stable", "1.1.0", _source);
        using var silent = new TcpListener(IPAddress.Loopback, 0);   // takes connections, never answers
        silent.Start();
        var key = _publisher.PublicKey;
        Uri baseUri = _server.BaseUri;
        // A port found by ClosedPort has no listener, so the connection fails at once.
        if (channel == "closed port") baseUri = new Uri($"http://127.0.0.1:{ClosedPort()}/");
        if (channel == "silent port") baseUri = new Uri($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/");
        // A second publisher's key replaces the recorded one, so the channel's signature by
        // _publisher does not match.
        if (channel == "another key") key = new ChannelPublisher(_temp).PublicKey;
        PlayerLayout.RecordChannel(_root, baseUri, "stable", key, "D");

        var clock = Stopwatch.StartNew();
        var result = await Check();
        // The one extra second is slack over the budget, so a silent port must still time out near
        // the budget.
        Assert.True(clock.Elapsed < TestBudget + TimeSpan.FromSeconds(1), $"took {clock.Elapsed}");
        Assert.Null(result.Offer);
        // For example, the silent port must give a Reason that starts with "slow:".
        Assert.StartsWith(reason + ":", result.Reason);
    }

    private static int ClosedPort()
    {
        // Port 0 lets the system choose a free port; the listener is stopped at once, so nothing
        // is listening on the returned port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
