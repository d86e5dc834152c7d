/*
 * Checks that StartOptions.Parse puts each option into the property the code reads, that the
 * command line UpdateHandoff builds parses back to the same values, and that unknown options or a
 * missing value throw ArgumentException.
 */
using ACSetupWizard;
using Xunit;

public class StartOptionsTests
{
    [Fact]
    public void EveryOptionLandsWhereTheCodeReadsIt()
    {
        var o = StartOptions.Parse([
            "--auto", "--accept-terms", "--dat", "D", "--root", "R", "--channel", "C", "--trust-key", "K",
            "--map-manifest", "M", "--map-catalog", "G", "--map-import", "I", "--check-update",
            "--apply-update", "1.2.3", "--uninstall", "--quiet", "--remove-settings"]);
        Assert.True(o.Auto && o.AcceptTerms && o.CheckUpdate && o.Uninstall && o.Quiet && o.RemoveSettings);
        // Joining the eight string values with spaces checks them all in one assertion.
        Assert.Equal("D R C K M G I 1.2.3", string.Join(' ', o.DatDir, o.Root, o.ChannelUrl, o.TrustKeyPath,
            o.MapManifestPathOrUrl, o.MapCatalogPathOrUrl, o.MapImportDir, o.ApplyUpdate));
    }

    [Fact]
    public void TheHandOffsCommandLineParses()
    {
        var info = UpdateHandoff.StartInfo("setup.exe", "R", "2.0.0", auto: true);
        // ArgumentList is parsed as given, so quoting never comes into the round trip.
        var o = StartOptions.Parse([.. info.ArgumentList]);
        Assert.Equal(("2.0.0", "R", true), (o.ApplyUpdate, o.Root, o.Auto));
    }

    [Theory]
    [InlineData("--bogus")]
    [InlineData("--root")]
    [InlineData("--dat", "--auto")]
    public void UnknownOptionsAndMissingValuesAreRefused(params string[] args)
        => Assert.Throws<ArgumentException>(() => StartOptions.Parse(args));
}
