/*
 * Turns the setup's command-line arguments into flags and string values in one left-to-right pass,
 * throwing ArgumentException on the first argument it cannot place. Flags become true when
 * present, and value options take the argument that follows them. A repeated option overwrites the
 * earlier one, and an empty array leaves every flag false and every value null.
 */
namespace ACSetupWizard;

/// <summary>The setup's command line.</summary>
public sealed class StartOptions
{
    public bool Auto { get; set; }
    public bool AcceptTerms { get; set; }
    public string? DatDir { get; set; }
    public string? Root { get; set; }
    public string? ChannelUrl { get; set; }
    public string? TrustKeyPath { get; set; }
    public string? MapManifestPathOrUrl { get; set; }
    public string? MapCatalogPathOrUrl { get; set; }
    public string? MapImportDir { get; set; }
    public bool CheckUpdate { get; set; }
    public string? ApplyUpdate { get; set; }
    public bool Uninstall { get; set; }
    public bool Quiet { get; set; }
    public bool RemoveSettings { get; set; }

    /// <summary>Throws ArgumentException for an unknown option or a missing value.</summary>
    public static StartOptions Parse(string[] args)
    {
        var options = new StartOptions();
        for (int i = 0; i < args.Length; i++)
        {
            string option = args[i];
            // Reads the next argument and advances the captured loop index past it, so the loop
            // does not treat that value as an option. A next argument starting with "--" counts as
            // missing, so "--dat --auto" throws instead of setting DatDir to "--auto".
            string Value() => i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)
                ? args[++i]
                : throw new ArgumentException(option + " needs a value");
            switch (option)
            {
                case "--auto": options.Auto = true; break;
                case "--accept-terms": options.AcceptTerms = true; break;
                case "--dat": options.DatDir = Value(); break;
                case "--root": options.Root = Value(); break;
                case "--channel": options.ChannelUrl = Value(); break;
                case "--trust-key": options.TrustKeyPath = Value(); break;
                case "--map-manifest": options.MapManifestPathOrUrl = Value(); break;
                case "--map-catalog": options.MapCatalogPathOrUrl = Value(); break;
                case "--map-import": options.MapImportDir = Value(); break;
                case "--check-update": options.CheckUpdate = true; break;
                case UpdateHandoff.ApplyUpdateOption: options.ApplyUpdate = Value(); break;
                case "--uninstall": options.Uninstall = true; break;
                case "--quiet": options.Quiet = true; break;
                case "--remove-settings": options.RemoveSettings = true; break;
                // A stray word, such as a value with no option before it, also ends up here and
                // throws.
                default: throw new ArgumentException("unknown option " + option);
            }
        }
        return options;
    }
}
