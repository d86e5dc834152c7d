/*
 * Shows a dialog offering either a newer version or one from another channel, with Update and Play
 * buttons and a don't-ask checkbox, then maps the chosen button and checkbox state to an
 * UpdateAnswer.
 */
namespace ACSetupWizard;

using System.Windows;
using System.Windows.Controls;


public sealed class UpdatePrompt : CodexDialog
{
    readonly CheckBox _dontAsk;

    public UpdatePrompt(string current, string version)
        : this("Mattekar update", "A new version of Mattekar",
               $"Mattekar {version} is out (you have {current}). Update now? The game starts when it is done.")
    {
    }

    /// <summary>
    /// Channel names are interpolated as given, so a null channel prints as empty text.
    /// </summary>
    public UpdatePrompt(string current, string version, string? channel, string? currentChannel)
        : this("Mattekar update", $"Switch to the {channel} channel",
               $"Mattekar {current} comes from the {currentChannel} channel; the {channel} channel offers " +
               $"{version}. Install it now? The game starts when it is done.")
    {
    }

    private UpdatePrompt(string title, string heading, string text) : base(title, heading, text, 480)
    {
        _dontAsk = new CheckBox { Content = "Don't ask again for this version", Margin = new Thickness(0, 0, 0, 12) };
        AddContent(_dontAsk);
        AddChoice("Update", "update", primary: true);
        AddChoice("Play", "play", primary: false);
    }

    /// <summary>
    /// Skip arises only from Play with the checkbox ticked; any other Choice value, including none,
    /// falls back to Play.
    /// </summary>
    public UpdateAnswer Answer => Choice switch
    {
        "update" => UpdateAnswer.Update,
        "play"   => _dontAsk.IsChecked == true ? UpdateAnswer.Skip
                                              : UpdateAnswer.Play,
        _        => UpdateAnswer.Play
    };
}
