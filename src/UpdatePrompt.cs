namespace ACSetupWizard;

using System.Windows;
using System.Windows.Controls;


public sealed class UpdatePrompt : CodexDialog
{
    readonly CheckBox _dontAsk;

    /// <summary>
    /// Closing the dialog without a choice counts as Play; Skip needs Play with the box ticked.
    /// </summary>
    public UpdateAnswer Answer => Choice switch
    {
        "update" => UpdateAnswer.Update,
        "play"   => _dontAsk.IsChecked == true ? UpdateAnswer.Skip
                                              : UpdateAnswer.Play,
        _        => UpdateAnswer.Play
    };
}
