using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ACSetupWizard;

/// <summary>
/// The setup's one dialog: a heading, a text, optional content and a row of choices, in the
/// window's own look (the Codex styles of App.xaml).
/// </summary>
public class CodexDialog : Window
{
    private readonly StackPanel _content = new();
    private readonly StackPanel _choices = new()
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Right,
        Margin = new Thickness(0, 8, 0, 0),
    };

    public CodexDialog(string title, string heading, string text, double width)
    {
        Title = title;
        Width = width;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = CodexTheme.Brush("paper");

        var body = new StackPanel { Margin = new Thickness(24) };
        body.Children.Add(new TextBlock
        {
            Text = heading, FontSize = 18, Margin = new Thickness(0, 0, 0, 10),
            Foreground = CodexTheme.Brush("ink"), TextWrapping = TextWrapping.Wrap,
        });
        body.Children.Add(new TextBlock
        {
            Text = text, Margin = new Thickness(0, 0, 0, 12),
            Foreground = CodexTheme.Brush("ink"), TextWrapping = TextWrapping.Wrap,
        });
        body.Children.Add(_content);
        body.Children.Add(_choices);
        Content = body;
    }

    /// <summary>The choice the player clicked; null when the dialog was closed without one.</summary>
    public string? Choice { get; private set; }

    public static CodexDialog Message(string title, string heading, string text)
    {
        var dialog = new CodexDialog(title, heading, text, 460);
        dialog.AddChoice("OK", "ok", primary: true);
        return dialog;
    }

    public static CodexDialog Question(string title, string heading, string text, string yesLabel, string noLabel)
    {
        var dialog = new CodexDialog(title, heading, text, 460);
        dialog.AddChoice(yesLabel, "yes", primary: false);
        dialog.AddChoice(noLabel, "no", primary: true);
        return dialog;
    }

    /// <summary>The terms the install asks the player to agree to: TERMS.md beside the program.</summary>
    public static CodexDialog TermsAndLicences()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "TERMS.md");
        string terms;
        try { terms = File.ReadAllText(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            terms = $"The terms could not be read from {path}: {e.Message}";
        }
        var dialog = new CodexDialog("Mattekar Setup", "Terms and licences", "", 620);
        dialog.AddContent(new TextBox
        {
            Text = terms, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Height = 360,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 0, 0, 12),
        });
        dialog.AddChoice("Close", "ok", primary: true);
        return dialog;
    }

    /// <summary>Modal over the owner when it is on screen, else on its own; returns the choice.</summary>
    public string? ShowOver(Window owner)
    {
        // A window that was never shown cannot own another (the update check asks before it shows).
        if (owner.IsVisible)
        {
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        ShowDialog();
        return Choice;
    }

    public void AddContent(UIElement element) => _content.Children.Add(element);

    /// <summary>A button that closes the dialog with its choice; the primary one is the default.</summary>
    protected void AddChoice(string label, string choice, bool primary)
    {
        var button = new Button
        {
            Content = label, MinWidth = 90, Margin = new Thickness(8, 0, 0, 0), IsDefault = primary,
            Style = (Style)Application.Current.FindResource(primary ? "Codex.PrimaryButton" : "Codex.Button"),
        };
        button.Click += (_, _) => { Choice = choice; Close(); };
        _choices.Children.Add(button);
    }
}

/// <summary>The setup's palette.</summary>
public static class CodexTheme
{
    private static readonly Dictionary<string, Color> Palette = new()
    {
        ["ink"] = Color.FromRgb(0x2B, 0x2A, 0x28),
        ["paper"] = Color.FromRgb(0xFB, 0xF9, 0xF4),
        ["hide"] = Color.FromRgb(0x3B, 0x5E, 0x4A),   // found: the calm green of the primary button
        ["eye"] = Color.FromRgb(0xA8, 0x3A, 0x2C),    // not found: the warning red
    };

    public static Brush Brush(string name) => new SolidColorBrush(Palette[name]);
}
