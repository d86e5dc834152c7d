using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace ACSetupWizard;

/// <summary>One window, five screens: the step panels swap.</summary>
public partial class MainWindow : Window
{
    /// <summary>Where the game keeps its files on a typical Windows machine.</summary>
    private const string DefaultDatDir = @"C:\Turbine\Asheron's Call";

    /// <summary>The index of the download question in the Needs list.</summary>
    private const int DownloadNeedIndex = 2;

    private const int WelcomeStep = 0;
    private const int DatsStep = 1;
    private const int RunStep = 2;
    private const int DoneStep = 3;
    private const int ModsStep = 4;

    /// <summary>Pre-answers the update question (Update, Skip or Play) for scripts and tests.</summary>
    public const string UpdateAnswerVariable = "MATTEKAR_UPDATE_ANSWER";

    private readonly PackRunner _runner = new();
    private readonly StartOptions _opts;
    private readonly IReadOnlyDictionary<string, double> _expectedSeconds;
    private readonly List<System.Windows.Controls.StackPanel> _steps = new();
    private const string MapStep = "map";

    private DispatcherTimer? _tick;
    private int _step;                      // 0 welcome, 1 dats, 2 run, 3 done, 4 mods
    private CancellationTokenSource? _cts;
    private bool _running;
    private StreamWriter? _runLog;          // what the screens print, kept in the player's folder
    private int _logLines;

    // The gauge: the processor's steps, then the map step.
    private int _processorSteps = 4;
    private DateTime _phaseStart;
    private PackMark? _current;
    private double _doneSeconds;
    private double _totalSeconds;
    private bool _processing;               // past download: tick the value from the clock

    private byte[]? _trustKey;
    private string? _channelChoice;
    private bool _allowOlder;
    private UpdateOffer? _updating;
    private StreamWriter? _checkLog;
    private string? _refusal;

    public MainWindow(StartOptions opts)
    {
        _opts = opts;
        // Starts from the processor's own per-step estimates and adds the map step the wizard runs
        // itself; the gauge's total is the sum of every value here.
        _expectedSeconds = new Dictionary<string, double>(PackRunner.CooklessExpectedSeconds)
        {
            [MapStep] = 25,
        };
        InitializeComponent();
        // The order must match the step constants (0 welcome … 4 mods): Show indexes this list by
        // those numbers.
        _steps.AddRange([StepWelcome, StepDats, StepRun, StepDone, StepMods]);
        // The mods page is not much use until the player has installed once.
        WelcomeModsLink.Visibility = PlayerLayout.CurrentVersion(Root) != null
            ? Visibility.Visible : Visibility.Collapsed;
        // A folder given on the command line wins; otherwise the usual install folder is assumed
        // and checked later.
        DatBox.Text = opts.DatDir ?? DefaultDatDir;
        TypicalHint.Text =
            $"Install uses the game files in {DefaultDatDir} and installs Mattekar for your " +
            $"Windows account, in {Root}.";
        // The package's own estimate of the download, when it carries one.
        if (ChannelInstaller.PackagedDownloadGigabytes() is { } gb)
            NeedsList.Items[DownloadNeedIndex] =
                $"An internet connection for a download of about {gb} GB";
        Show(0);
        // The welcome names the channel the install comes from; a beta install keeps following beta.
        BetaChannel.IsChecked = PlayerLayout.ReadUpdateSettings(Root)?.Channel == "beta";

        // The runner raises these off the UI thread; Invoke marshals them so the controls are
        // touched only on the dispatcher.
        _runner.Marker += m => Dispatcher.Invoke(() => OnMarker(m));
        _runner.Line += l => Dispatcher.Invoke(() => Log(l));
    }

    private string Root => _opts.Root ?? PlayerLayout.DefaultRoot;

    /// <summary>The background run: install and leave, with the named game files.</summary>
    public async void RunAuto()
    {
        // Exit 2 marks a bad command line, kept apart from 1, which means the install itself
        // failed.
        if (!_opts.AcceptTerms)
        {
            Console.Error.WriteLine(
                "[wizard] --auto needs --accept-terms: installing Mattekar means agreeing to its terms (TERMS.md)");
            Application.Current.Shutdown(2);
            return;
        }

        string? why = ValidateDat(DatBox.Text);
        if (why != null)
        {
            Console.Error.WriteLine("[wizard] --dat invalid: " + why);
            Application.Current.Shutdown(2);
            return;
        }

        int rc;
        try { rc = await InstallAsync(CancellationToken.None); }
        catch (Exception e) { Console.Error.WriteLine("[wizard] " + e.Message); rc = 1; }
        Application.Current.Shutdown(rc);
    }

    /// <summary>
    /// The launcher's question: is there a Mattekar release to install, and should the player do it?
    /// The setup lock decides who may: a setup that finds it taken answers 0 (play the installed copy).
    /// Exit 10 means the installed copy on disk changed, so the launcher restarts before starting the game.
    /// </summary>
    public async void RunCheckUpdate()
    {
        int rc = 0;
        try
        {
            // The root is an explicit option first, then the install this setup sits inside, then
            // the default folder.
            string root = _opts.Root
                ?? PlayerLayout.RootOfVersionSetup(AppContext.BaseDirectory)
                ?? PlayerLayout.DefaultRoot;
            _opts.Root = root;   // the update runs the ordinary install: one root, one log
            // A relaunched setup applying an update appends, so the first setup's lines about the
            // same exchange stay in the file.
            OpenCheckLog(root, append: _opts.ApplyUpdate != null);
            rc = await CheckUpdateAsync(root, note: NoteCheck);
        }
        catch (Exception e) { NoteCheck($"check failed: {e.Message}"); }   // the installed copy still plays
        NoteCheck($"exit {rc}");
        CloseCheckLog();
        Application.Current.Shutdown(rc);
    }

    // The launcher's log: each setup's exchange with its channel, beside MattekarSetup.log.

    /// <summary>One line of <c>update-check.log</c> beside the install, with a copy to the console under --auto.</summary>
    private void NoteCheck(string line)
    {
        try { _checkLog?.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}"); }
        catch (IOException) { }
        if (_opts.Auto) Console.WriteLine("[update] " + line);
    }

    private void OpenCheckLog(string root, bool append)
    {
        // AutoFlush keeps each line on disk even if the process ends abruptly during an update.
        try { _checkLog = new StreamWriter(Path.Combine(root, CheckLogFileName), append) { AutoFlush = true }; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { _checkLog = null; }
    }

    private void CloseCheckLog() { _checkLog?.Dispose(); _checkLog = null; }

    /// <summary>
    /// The launcher's question (exit 0 = play what is installed, 10 = the installed copy changed):
    /// is there a Mattekar release to install <i>for this player</i>, and should it be installed?
    /// A skipped release, or a declined switch of channels, is recorded as skipped.
    /// </summary>
    private async Task<int> CheckUpdateAsync(string root, Action<string> note)
    {
        // One setup runs at a time. A setup already at work holds the lock; the check yields now and
        // is asked again next launch.
        using var held = PlayerLayout.TryLock(root);
        // A null lock means another setup holds the folder; returning 0 lets the installed copy
        // play without waiting.
        if (held == null)
        {
            note("another setup is updating this install; playing the installed version");
            return 0;
        }

        UpdateCheckResult result;
        using (var http = ChannelInstaller.CreateHttpClient())
        {
            // The quick budget applies only to the launcher's first question; a relaunched setup
            // already committed to an update gets the longer stall timeout.
            result = await UpdateCheck.CheckAsync(root, http,
                _opts.ApplyUpdate == null ? UpdateCheck.Budget : ChannelInstaller.StallTimeout, CancellationToken.None);
        }
        note(result.Reason);
        if (result.Offer is not UpdateOffer offer) return 0;   // nothing to offer: play the installed version

        // A relaunched setup applies the ONE release the first one offered. Another release by then
        // leaves the installed copy playing and is offered next launch.
        if (_opts.ApplyUpdate is { } pinned && offer.Pointer.Version != pinned)
        {
            note($"asked to apply {pinned}, but the channel now offers {offer.Pointer.Version}; " +
                 "playing the installed version (it is offered next time)");
            return 0;
        }

        // Ask the player, in this same window. A relaunched setup applying an update is already answered.
        var answer = (_opts.ApplyUpdate != null) ? UpdateAnswer.Update : AskAboutUpdate(offer);
        note($"answer: {answer}");

        // A declined channel switch counts as skipped even when the answer is Play, so the same
        // switch is not offered at every launch.
        if (answer == UpdateAnswer.Skip
            || (offer.Kind == OfferKind.Switch && answer != UpdateAnswer.Update))
            PlayerLayout.WriteUpdateSettings(root, offer.Settings with { SkippedVersion = offer.Pointer.Version });
        if (answer != UpdateAnswer.Update) return 0;

        // The update rebuilds from the game folder the current install was built from (else the default).
        DatBox.Text = offer.Settings.DatDirectory ?? DefaultDatDir;
        string? datWhy = ValidateDat(DatBox.Text);
        if (datWhy != null)
        {   // the copy can no longer be updated; it plays as it is
            note($"cannot update: the game files at {DatBox.Text}: {datWhy}");
            ReportUpdateNotApplied(offer, $"your Asheron's Call files were not found at {DatBox.Text}.");
            return 0;
        }

        // Only a first-time check hands off; the relaunched setup must apply the update itself or
        // it would hand off forever.
        if (_opts.ApplyUpdate == null && offer.Pointer.Updater != null)
            return await HandOffAsync(root, offer, held, note);

        // An update without its own setup applies in this process.
        _opts.ChannelUrl = ChannelInstaller.ChannelUrl(offer.BaseUri, offer.Pointer.Channel);
        // An answered switch of channels may install a release older than the current one.
        _allowOlder = offer.Kind == OfferKind.Switch;
        // The stored key is Base64; a malformed value throws here and RunCheckUpdate's catch lets
        // the installed copy play.
        _trustKey = offer.Settings.TrustKey != null ? Convert.FromBase64String(offer.Settings.TrustKey) : null;
        _updating = offer;
        if (!Headless) { ShowUpdating(offer.Pointer.Version); Show(); }
        _running = true;
        _cts = new CancellationTokenSource();
        int rc = await InstallAsync(_cts.Token, held);
        _running = false;
        // The outcome is the installed copy itself, exactly what the front door's check will read next.
        string? now = PlayerLayout.CurrentVersion(root);
        note($"update: exit {rc}; current is {now}");
        // The version on disk, not the exit code, decides: any change from the offered current
        // version means the launcher must restart.
        if (now != null && now != offer.Current) return 10;   // the installed copy on disk changed
        ReportUpdateNotApplied(offer, rc == -1
            ? "it was cancelled."
            : _refusal ?? $"it did not finish (code {rc}).");
        return 0;   // the installed copy is the one that plays
    }

    /// <summary>
    /// Stages the answered-for release's own setup and runs it, so an update may change any part of
    /// the lifecycle. This setup holds NO lock while the new one installs (the new program must get
    /// the folder's lock itself). Exit 10 = the installed copy on disk changed (the front door restarts
    /// before playing); 0 = the installed copy still plays.
    /// </summary>
    private async Task<int> HandOffAsync(string root, UpdateOffer offer, FileStream held,
                                         Action<string> note)
    {
        string version = offer.Pointer.Version;
        _updating = offer;
        if (!Headless) { ShowUpdating(version); Show(); }
        _running = true;
        _cts = new CancellationTokenSource();
        string setup;
        int rc;
        try
        {
            using var http = ChannelInstaller.CreateHttpClient();
            var installer = new ChannelInstaller(http);
            installer.Progress += (done, total, label) =>
                Dispatcher.InvokeAsync(() => OnDownloadProgress(done, total, label));
            installer.Note += line => Dispatcher.InvokeAsync(() => note(line));
            // The seed is the installed version, so files the new setup shares with it can be kept
            // or linked instead of downloaded.
            var (path, summary) = await UpdateHandoff.StageAsync(installer,
                offer.BaseUri, offer.Pointer, root, ChannelInstaller.LoadSeed(root, offer.Current),
                _cts.Token);
            setup = path;
            note($"staged {version}'s setup: {summary.Kept:N0} kept, {summary.Linked:N0} linked " +
                 $"from {offer.Current}, {summary.Fetched:N0} downloaded ({summary.FetchedBytes / 1e6:N1} MB)");
        }
        catch (NewerSetupNeededException ex)
        {
            note($"cannot update to {version}: {ex.Message}");
            if (!Headless)
                NewerSetupNeededDialog(offer.Current, ex.Message).ShowOver(this);
            return 0;   // the installed copy keeps playing
        }
        catch (Exception ex)
        {
            note($"cannot stage {version}'s setup: {ex.Message}");
            ReportUpdateNotApplied(offer, _cts.IsCancellationRequested
                ? "it was cancelled." : $"its setup could not be downloaded ({ex.Message}).");
            return 0;
        }
        finally { _running = false; }

        note($"handing the update to {setup}");
        // Releasing the lock before the start is required: the staged setup takes the same folder
        // lock and would otherwise find it held and yield.
        held.Dispose();                 // the new program must get the setup lock this call passes on
        // The staged setup appends to the same check log, so this process lets go of the file
        // while it runs.
        CloseCheckLog();
        Hide();                         // no window fights the update's OWN progress UI
        string? failure = null;
        try
        {
            using var process = Process.Start(UpdateHandoff.StartInfo(setup, root, version, _opts.Auto))
                ?? throw new InvalidOperationException("it did not start");
            await process.WaitForExitAsync();
            rc = process.ExitCode;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or InvalidOperationException or IOException)
        {
            // -1 is never a release's own exit code, so it cannot be mistaken for 0 or 10 below.
            rc = -1;                    // not a release's code; reported below
            failure = ex.Message;
        }
        // Reopened in append mode so the outcome follows the staged setup's own lines.
        OpenCheckLog(root, append: true);
        string? now = PlayerLayout.CurrentVersion(root);
        note($"{version}'s setup exited {rc}" + (failure == null ? "" : $" ({failure})") + $"; current is {now}");
        // The staged setup's files go with it, unless another setup holds the lock by now.
        using (var unlockedRoot = PlayerLayout.TryLock(root))
            if (unlockedRoot != null) UpdateHandoff.RemoveStaged(root, null);
        if (now != null && now != offer.Current) return 10;   // the installed copy on disk changed
        // Exit 0 and 10 are outcomes the new setup reported itself; anything else (a cancellation
        // included) is reported here, or the game starts silently.
        if (rc != 0 && rc != 10)
            ReportUpdateNotApplied(offer, failure != null ? $"its setup did not start ({failure})."
                                                           : $"its setup stopped (code {rc}).");
        return 0;   // an update that cannot finish must not keep the installed copy from playing
    }

    /// <summary>
    /// Either --auto or a pre-answer in the environment means no dialog may appear.
    /// </summary>
    private bool Headless => _opts.Auto || !string.IsNullOrEmpty(
        Environment.GetEnvironmentVariable(UpdateAnswerVariable));

    // ---------------------------------------------------------------
    // The launcher's question, ASKED IN THIS SAME window.
    // For scripts and tests:
    //   MATTEKAR_UPDATE_ANSWER=Update|Skip|Play   pre-answers (skips the dialog);
    //   any other value answers Play.
    // ---------------------------------------------------------------

    /// <summary>The dialog's answer this run: the variable's, else the player's.</summary>
    private UpdateAnswer AskAboutUpdate(UpdateOffer offer)
    {
        string? answer = Environment.GetEnvironmentVariable(UpdateAnswerVariable);
        // The match ignores case, so "update" and "UPDATE" both answer Update.
        if (!string.IsNullOrEmpty(answer)
            && Enum.TryParse<UpdateAnswer>(answer, ignoreCase: true, out var parsed)) return parsed;
        if (Headless) return UpdateAnswer.Play;   // an unknown value, or --auto alone, never prompts
        var prompt = offer.Kind == OfferKind.Switch
            ? new UpdatePrompt(offer.Current, offer.Pointer.Version, offer.Settings.Channel, offer.CurrentChannel)
            : new UpdatePrompt(offer.Current, offer.Pointer.Version);
        prompt.ShowDialog();
        return prompt.Answer;
    }

    /// <summary>The window becomes the update's own progress display: same codex window, same phases.</summary>
    internal void ShowUpdating(string version)
    {
        Title = "Updating Mattekar to " + version;
        RunHeading.Text = "Updating Mattekar";
        RunIntro.Text = $"Mattekar {version} downloads only what changed, then rebuilds your content " +
                        "from your game files. The game starts when it is done.";
        Show(2);
    }

    /// <summary>Told to the player, unless the run is headless.</summary>
    private void ReportUpdateNotApplied(UpdateOffer offer, string why)
    {
        if (!Headless)
            UpdateNotFinishedDialog(offer.Pointer.Version, offer.Current, why, Root).ShowOver(this);
    }

    // ===============================================================
    //   the codex dialogs (CodexDialog)
    // ===============================================================

    internal static CodexDialog UpdateNotFinishedDialog(string version, string current, string why, string root)
        => CodexDialog.Message("Mattekar update", "The update did not finish",
            $"Mattekar could not update to {version}: {why} Mattekar {current} starts now, and " +
            $"the update is offered again next time. The details are in MattekarSetup.log in {root}.");

    internal static CodexDialog NewerSetupNeededDialog(string current, string why)
        => CodexDialog.Message("Mattekar update", "A newer setup is needed",
            $"{why} Mattekar {current} starts now.");

    internal static CodexDialog GameNotFoundDialog(string error)
        => CodexDialog.Message("Mattekar Setup", "Asheron's Call was not found",
            $"Setup looked in {DefaultDatDir}: {error} Choose your game folder on the next page.");

    internal static CodexDialog StopDialog(UpdateOffer? updating) => updating != null
        ? CodexDialog.Question("Mattekar update", "Stop the update?",
            $"Mattekar {updating.Current} starts instead, and the update is offered again next time.",
            "Stop", "Keep updating")
        : CodexDialog.Question("Mattekar Setup", "Stop setup?",
            "You can run setup again later: the work already done is reused.", "Stop", "Keep installing");

    /// <summary>No closing the window mid-run: the work is interruptible, so cancel first.</summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Closing mid-run becomes a cancel request, so the window stays until the run unwinds and
        // the lock and logs are released.
        if (_running) { e.Cancel = true; CancelRun(); }
        base.OnClosing(e);
    }

    // ---------------------------------------------------------------
    //   navigation
    // ---------------------------------------------------------------

    internal void Show(int step)
    {
        _step = step;
        for (int i = 0; i < _steps.Count; i++)
            _steps[i].Visibility = i == step ? Visibility.Visible : Visibility.Collapsed;

        // Back exists only where there is somewhere to return to: the dats page goes to welcome,
        // the mods page to where it was opened from.
        BackBtn.Visibility = step is DatsStep or ModsStep ? Visibility.Visible : Visibility.Collapsed;
        AgreeRow.Visibility = IsInstallStep ? Visibility.Visible : Visibility.Collapsed;
        NextBtn.Content = step switch
        {
            RunStep => "Cancel",
            DoneStep or ModsStep => "Close",
            _ => "Install",
        };
        // One primary action per page; while running, Cancel is plain and not the default.
        NextBtn.Style = (Style)FindResource(step == RunStep ? "Codex.Button" : "Codex.PrimaryButton");
        NextBtn.IsDefault = step != RunStep;
        UpdateInstallEnabled();
    }

    /// <summary>The steps where nothing has been installed yet: Install wants the terms agreed first.</summary>
    private bool IsInstallStep => _step is WelcomeStep or DatsStep;

    /// <summary>
    /// Outside the install steps the button is always enabled; on welcome it needs the terms, on
    /// dats the terms and a valid folder as well.
    /// </summary>
    private void UpdateInstallEnabled() => NextBtn.IsEnabled =
        !IsInstallStep || (AgreeBox.IsChecked == true && (_step != DatsStep || ValidateDat(DatBox.Text) == null));

    private void OnAgreeChanged(object sender, RoutedEventArgs e) => UpdateInstallEnabled();

    // ---------------------------------------------------------------
    //   buttons
    // ---------------------------------------------------------------

    private void OnBack(object sender, RoutedEventArgs e)
        => Show(_step == ModsStep ? _modsReturn : WelcomeStep);

    private async void OnNext(object sender, RoutedEventArgs e)
    {
        // The button's enabled state can lag the checkbox, so the terms are checked again on the
        // click itself.
        if (IsInstallStep && AgreeBox.IsChecked != true) return;   // the row's contract, not just its colour
        switch (_step)
        {
            case WelcomeStep: OnTypical(sender, e); break;
            case DatsStep:
                // The channel the player picked on this page.
                _channelChoice = BetaChannel.IsChecked == true ? "beta" : "stable";
                Show(RunStep);
                await StartRun();
                break;
            case RunStep: CancelRun(); break;
            case DoneStep: Close(); break;
            case ModsStep: Close(); break;
        }
    }

    private int _modsReturn;

    private void OnMods(object sender, RoutedEventArgs e) { _modsReturn = _step; ShowMods(); }

    /// <summary>The mods screen: what is installed, the open-folder button, and the load mods switch.</summary>
    internal void ShowMods()
    {
        var mods = PlayerMods.List(Root);
        ModList.ItemsSource = mods;
        NoModsText.Visibility = mods.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        var cfg = PlayerLayout.ReadUpdateSettings(Root);
        // Setting IsChecked raises Checked or Unchecked; the flag stops OnLoadModsChanged from
        // writing the value just read back to disk.
        _showingMods = true;   // setting it must not write straight back
        // With no settings the box shows mods as on, but stays disabled.
        LoadModsBox.IsChecked = cfg?.Mods ?? true;
        _showingMods = false;
        LoadModsBox.IsEnabled = cfg != null;   // nothing installed yet: nothing to write the switch into
        Show(ModsStep);
    }

    private void OnOpenMods(object sender, RoutedEventArgs e)
    {
        string folder = PlayerMods.Folder(Root);
        try
        {
            // Created first so explorer opens an existing folder even before any mod is installed.
            Directory.CreateDirectory(folder);
            // The path is quoted so folders with spaces reach explorer as one argument.
            Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{folder}\"")
            { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            CodexDialog.Message("Mattekar Setup", "Setup could not open the Mods folder",
                $"{folder}: {ex.Message}").ShowOver(this);
        }
    }

    private bool _showingMods;

    internal void OnLoadModsChanged(object sender, RoutedEventArgs e)
    {
        if (_showingMods) return;
        if (PlayerLayout.ReadUpdateSettings(Root) is { } cfg)
            PlayerLayout.WriteUpdateSettings(Root, cfg with { Mods = LoadModsBox.IsChecked == true });
    }

    private async void OnTypical(object s, RoutedEventArgs e)
    {
        // The typical path checks the default folder itself; on failure the player is sent to the
        // dats page to choose another.
        string? why = ValidateDat(DefaultDatDir);
        if (why != null) { GameNotFoundDialog(why).ShowOver(this); Show(DatsStep); return; }
        DatBox.Text = DefaultDatDir;
        Show(RunStep);
        await StartRun();
    }

    private void OnCustom(object s, RoutedEventArgs e) => Show(DatsStep);

    private void OnDatChanged(object s, System.Windows.Controls.TextChangedEventArgs e)
    {
        string? why = ValidateDat(DatBox.Text);
        DatStatus.Text = why ?? "Found the game files.";
        DatStatus.Foreground = CodexTheme.Brush(why == null ? "hide" : "eye");
        UpdateInstallEnabled();
    }

    private void OnBrowseDat(object s, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog();
        if (dlg.ShowDialog() == true) DatBox.Text = dlg.FolderName;
    }

    /// <summary>What setup needs from a game folder. <c>client_local_English.dat</c> comes last on purpose:
    /// it is the one file a non-English installation lacks, and when it alone is missing the message
    /// says so.</summary>
    private static readonly string[] RequiredDats =
        ["client_portal.dat", "client_cell_1.dat", "client_highres.dat", "client_local_English.dat"];

    /// <summary>Returns null if <paramref name="dir"/> holds an Asheron's Call install setup can work with.</summary>
    private static string? ValidateDat(string dir)
    {
        // Null means usable; any other result is the message shown to the player.
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return "Folder not found.";
        var missing = RequiredDats.Where(d => !File.Exists(Path.Combine(dir, d))).ToList();
        // Only when English is the single missing file does the message name the language; with
        // several missing, the generic list is shown.
        if (missing.Count == 1 && missing[0] == "client_local_English.dat")
            return "Mattekar needs the English Asheron's Call client for now, and this folder " +
                   "has no client_local_English.dat.";
        if (missing.Count > 0) return "This is not an Asheron's Call folder: it has no " + string.Join(", ", missing) + ".";
        return null;
    }

    // ---------------------------------------------------------------
    //   the run
    // ---------------------------------------------------------------

    private async Task StartRun()
    {
        _running = true;
        _cts = new CancellationTokenSource();
        int rc;
        try { rc = await InstallAsync(_cts.Token); }
        catch (Exception e) { Log("[wizard] " + e.Message); rc = 1; }
        _running = false;
        FinishRun(rc, _refusal);
    }

    /// <summary>
    /// The install as a whole, with the setup lock held. This is the only entry point to
    /// <see cref="InstallLockedAsync"/>. A lock the update machinery ALREADY holds is used as-is
    /// instead of taken again.
    /// </summary>
    private async Task<int> InstallAsync(CancellationToken ct, FileStream? heldLock = null)
    {
        string root = Root;
        // Cleared before the run so FinishRun never shows an earlier run's refusal.
        _refusal = null;   // a stale message must never survive into the run it belonged to
        // With a lock passed in from the update path, no second lock is taken, and the using
        // disposes nothing.
        using var rootLock = heldLock == null ? PlayerLayout.Lock(root) : null;
        OpenRunLog(root);
        try { return await InstallLockedAsync(root, ct); }
        catch (Exception e)
        {
            Log("[wizard] install failed: " + e.Message);
            // Only a refusal carries a message meant for the player; every other failure keeps the
            // generic done screen.
            _refusal = e is SetupRefusalException ? e.Message : null;
            // MapStageFailurePolicy decides the exit code: a requested cancellation counts as one
            // even when it surfaces as a plain OperationCanceledException.
            return MapStageFailurePolicy.ExitCode(e, ct.IsCancellationRequested);
        }
        finally
        {
            _tick?.Stop();
            _runLog?.Dispose();
            _runLog = null;
        }
    }

    private async Task<int> InstallLockedAsync(string root, CancellationToken ct)
    {
        // The channel comes from an explicit URL, the packaged one, the install's recorded channel
        // or the page's choice, resolved inside ChannelInstaller.
        string channelUrl = ChannelInstaller.ResolveChannelUrl(
            _opts.ChannelUrl, ChannelInstaller.PackagedChannelUrl(), root, _channelChoice);
        Log($"[wizard] installing Mattekar into {root} from {channelUrl}");

        // A key set by the update path wins over a key file named on the command line.
        byte[]? trustKey = _trustKey
            ?? (_opts.TrustKeyPath is { } path ? PlayerRelease.ReadPublicKey(await File.ReadAllBytesAsync(path, ct)) : null);

        using var http = ChannelInstaller.CreateHttpClient();
        var installer = new ChannelInstaller(http);
        // Queued onto the dispatcher and dropped once past download: late progress must never
        // repaint the processing gauge.
        installer.Progress += (done, total, label) => Dispatcher.InvokeAsync(() => OnDownloadProgress(done, total, label));
        installer.Note += line => Dispatcher.InvokeAsync(() => Log("[wizard] " + line));

        // The channel's base address and the key its release is checked against.
        var (_, baseUri) = ChannelInstaller.ParseChannelUrl(channelUrl);
        // Every release fetched below is checked against this key.
        byte[] key = ChannelInstaller.TrustedKey(baseUri, trustKey);
        var plan = await installer.FetchAsync(channelUrl, key, ct);
        string version = plan.Pointer.Version;
        // During an update the fetched release must be the one the player answered for; any other
        // version is refused.
        if (_updating is { } updating && version != updating.Pointer.Version)
            // The channel advanced while the window waited: the release it offered must not become a
            // different one. The update is offered again on the next launch; the old release plays.
            throw new SetupRefusalException($"Mattekar {version} was published while the update was " +
                $"starting; it is offered next time.");
        Log($"[wizard] release {version} ({plan.Pointer.Channel}, published {plan.Pointer.Published}" +
            $"{(plan.Pointer.Rehearsal ? ", rehearsal" : "")}): " +
            $"{plan.Release.Files.Count:N0} files, {plan.Release.SizeBytes / 1073741824.0:N2} GiB");

        // An installed version newer than the channel's changes nothing now (unless an answered switch
        // allows an older one); the channel is still recorded, and Mattekar offers its next release.
        string? current = PlayerLayout.CurrentVersion(root);
        // A downgrade is refused unless a channel switch was answered; the channel is still
        // recorded so the next start follows it.
        if (current != null && PlayerRelease.CompareVersions(version, current) < 0 && !_allowOlder)
        {
            PlayerLayout.RecordChannel(root, baseUri, plan.Pointer.Channel, trustKey, DatBox.Text);
            Log($"[wizard] {current} is installed, newer than {plan.Pointer.Channel}'s {version}; nothing to " +
                $"change now. You are on the {plan.Pointer.Channel} channel: Mattekar offers {version} (or " +
                "anything newer) when it next starts.");
            return 0;
        }

        string versionDir = PlayerLayout.VersionDirectory(root, version);

        // Room for what is missing, plus headroom for a first install or for an update.
        var seed = current != null && current != version ? ChannelInstaller.LoadSeed(root, current) : null;
        long missing = ChannelInstaller.MissingBytes(plan.Release, versionDir, seed);
        // A complete re-run of the installed version skips the check. Example: 2 GiB missing on an
        // update requires 2 + 3 = 5 GiB free.
        if (missing > 0 || current != version)
            RequireFreeSpace(root, missing + (seed == null ? FreshHeadroom : UpdateHeadroom));

        var summary = await installer.DownloadAsync(plan, versionDir, 64, ct, seed);
        Log($"[wizard] download: complete; every file matches release {version} " +
            $"({summary.Kept:N0} kept, {summary.Linked:N0} linked{(seed == null ? "" : $" from {seed.Version}")}" +
            $", {summary.Fetched:N0} downloaded, {summary.FetchedBytes / 1e6:N0} MB) in {summary.Elapsed.TotalSeconds:N0} s, {summary.Rate}" +
            (summary.PiecesReused > 0 ? $"; {summary.PiecesReused:N0} pieces copied from {seed?.Version}" : ""));
        // The manifest is written only after every file has been downloaded and matched.
        PlayerLayout.WriteReleaseManifest(root, version, plan.ReleaseBytes);

        string tools = Path.Combine(versionDir, "tools");
        string script = PackRunner.ProcessorScript(tools);
        // Both files are checked before any processing, so a broken release fails before it
        // touches the cache.
        if (!File.Exists(script))
            throw new InvalidDataException($"release {version} has no {Path.GetRelativePath(versionDir, script)}");
        if (PlayerLayout.HostPath(versionDir) == null)
            throw new InvalidDataException($"release {version} has no game\\MattekarHost.exe");

        Dispatcher.Invoke(BeginProcessing);
        int rc = await _runner.RunInPlaceAsync(ResolvePython(tools), tools, DatBox.Text,
            PlayerLayout.CacheDirectory(root), ct);
        // A processor failure returns its own code and leaves the installed copy untouched.
        if (rc != 0) return rc;

        // The world map is Home installation state, separate from the processor tree.
        // Reuse the previous release's map only when its manifest is the same.
        if (seed is not null && seed.MapManifest == plan.Release.MapManifest)
        {
            int linked = PlayerLayout.SeedMap(seed.VersionDirectory, versionDir);
            Log($"[wizard] map: linked {linked} staged pair(s) from {seed.Version} (same world map)");
        }
        Dispatcher.Invoke(BeginMapStep);
        await StageMapAsync(tools, Path.Combine(versionDir, "game"), plan.Release.MapManifest, ct);
        Dispatcher.Invoke(EndMapStep);

        // Everything this run built is ready; only now does the player's front door change.
        // A run that fails or is cancelled earlier leaves the installed copy as it was.
        PlayerLayout.RecordChannel(root, baseUri, plan.Pointer.Channel, trustKey, DatBox.Text);
        // On a re-run of the same version, the previous pointer already recorded is kept, not
        // replaced by the current one.
        string? previous = current != null && current != version ? current : PlayerLayout.PreviousVersion(root);
        string? retainedFrontDoor = PlayerLayout.PlaceFrontDoor(root, versionDir);
        // If the current pointer cannot be written, the old front door is put back so launchers
        // still reach a working version.
        try { PlayerLayout.WriteCurrent(root, plan.Pointer.Channel, version, previous); }
        catch (Exception) { PlayerLayout.RestoreFrontDoor(root, retainedFrontDoor); throw; }
        Log($"[wizard] installed {version}; launchers start {Path.Combine(root, "Mattekar.exe")}");

        // Add/Remove Programs and the Start-menu shortcut, each best-effort and re-done at every
        // install (the next install heals either one lost).
        var entry = UninstallEntry.ForThisUser();
        if (entry.TryRegister(root, version, plan.Release.SizeBytes) is { } registerWhy)
            Log($"[wizard] the Apps & Features entry was not written: {registerWhy} (the next install retries)");
        else Log($"[wizard] Apps & Features lists Mattekar {version} ({UninstallEntry.KeyName(root)})");

        // The shortcut is written only for the default root, so a second install elsewhere does
        // not take over the Start menu entry.
        if (string.Equals(Uninstaller.FullRoot(root), Uninstaller.FullRoot(PlayerLayout.DefaultRoot),
                          StringComparison.OrdinalIgnoreCase))
        {
            var shortcut = StartMenuShortcut.ForThisUser();
            if (shortcut.TryWrite(root) is { } shortcutWhy)
                Log($"[wizard] the Start-menu shortcut was not written: {shortcutWhy} (the next install retries)");
            else Log($"[wizard] the Start menu starts Mattekar ({shortcut.LinkPath})");
        }

        // Every version other than the new one and the one before it is now old. Retiring them is
        // bookkeeping only: the new version already runs. A failure here must not fail the install,
        // and the next run retries what was left behind.
        try
        {
            // Committing the front door comes before retiring, and both sit in the tidy-up that
            // may fail without failing the install.
            PlayerLayout.CommitFrontDoor(root);
            // The previous version is kept so there is still something to fall back to.
            var retired = PlayerLayout.RetireVersions(root, [version, previous]);
            if (retired.Count > 0) Log($"[wizard] retired {string.Join(", ", retired)}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log($"[wizard] installed, but tidying up did not finish: {e.Message} (the next run retries)");
        }
        return 0;
    }

    /// <summary>Checked before a byte downloads.</summary>
    private static void RequireFreeSpace(string root, long needed)
    {
        // The free space measured is on the drive holding the root, after resolving a relative
        // path.
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!);
        if (drive.AvailableFreeSpace < needed)
            throw new SetupRefusalException(
                $"There is not enough free disk space on {drive.Name}: Mattekar needs about " +
                $"{needed / 1073741824 + 1} GB free ({drive.AvailableFreeSpace / 1073741824} GB available).");
    }

    /// <summary>
    /// 8 &lt;&lt; 30 is 8 GiB; 3 &lt;&lt; 30 below is 3 GiB.
    /// </summary>
    private const long FreshHeadroom = (long)8 << 30;    // the first installation's files
    private const long UpdateHeadroom = (long)3 << 30;   // one game update's new and changed files

    /// <summary>Cancel asks first: setup's work is <i>all</i> interruptible by design.</summary>
    private void CancelRun()
    {
        if (!_running) return;
        if (StopDialog(_updating).ShowOver(this) == "yes") _cts?.Cancel();
    }

    // ---------------------------------------------------------------
    //   the gauge
    // ---------------------------------------------------------------

    /// <summary>The download's progress, on the bar the processing gauge reuses.</summary>
    private void OnDownloadProgress(long done, long total, string label)
    {
        // Progress callbacks are queued, so one can arrive after processing began; it is dropped
        // so the bar never jumps back.
        if (_processing) return;   // a late label must never repaint the gauge's number (the tick owns it)
        // A total of zero shows an empty bar instead of dividing by zero.
        Bar.Value = total > 0 ? 100.0 * done / total : 0;
        PhaseText.Text = $"Downloading Mattekar: {label} ({done / 1048576:N0} of {total / 1048576:N0} MB)";
        EtaText.Text = "";
        if (_opts.Auto)
            Log($"[wizard] download: {label} ({done / 1048576}/{total / 1048576} MB)");
    }

    private void BeginProcessing()
    {
        // From here on the timer and markers set the value, not byte counts.
        _processing = true;           // the timer/clock owns the gauge value from here on
        _doneSeconds = 0;
        _totalSeconds = _expectedSeconds.Values.Sum();
        Bar.Value = 0;
        PhaseText.Text = "Building your content";
        if (_tick == null)
        {
            // Created once and reused across runs; background priority keeps ticks behind input
            // and rendering.
            _tick = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background,
                (_, _) => UpdateBar(), Dispatcher);
        }
        _tick.Start();
    }

    private void OnMarker(PackMark m)
    {
        if (m.Status == "start")
        {
            _current = m;
            _phaseStart = DateTime.UtcNow;
            // The processor reports its own step count; the map step is counted as one more.
            _processorSteps = m.Total;
            // Total + 1 counts the map step, so four processor steps read "Step n of 5".
            PhaseText.Text = $"Step {m.Phase} of {m.Total + 1}: {StepLabel(m.Step)}";
        }
        else
        {
            // A step missing from the estimates is credited 30 seconds, the same default UpdateBar
            // uses.
            _doneSeconds += _expectedSeconds.GetValueOrDefault(m.Step, 30);
            _current = null;
        }
        UpdateBar();
    }

    /// <summary>The map step has no processor marker: the wizard runs it, so it makes its own.</summary>
    private void BeginMapStep()
    {
        // The map is always the last step, numbered one past the processor's.
        int final = _processorSteps + 1;
        _current = new PackMark(final, final, MapStep, "start", 0);
        _phaseStart = DateTime.UtcNow;
        PhaseText.Text = $"Step {final} of {final}: {StepLabel(MapStep)}";
        UpdateBar();
    }

    private void EndMapStep()
    {
        _doneSeconds += _expectedSeconds[MapStep];
        _current = null;
        PhaseText.Text = "Finishing";
        UpdateBar();
        _tick?.Stop();
    }

    /// <summary>Credit the elapsed share of the running step, so the bar moves between markers too.</summary>
    private void UpdateBar()
    {
        if (!_processing) return;   // the download owns the gauge until the processing begins
        double doneVirtual = 0;
        if (_current != null)
        {
            double expected = _expectedSeconds.GetValueOrDefault(_current.Step, 30);
            double elapsed = (DateTime.UtcNow - _phaseStart).TotalSeconds;
            // A running step is credited at most 95% of its estimate. Example: 100 s expected, 200
            // s elapsed, 95 s credited.
            doneVirtual = Math.Min(elapsed, expected * 0.95);   // never reads as done before it is
        }
        // Max(total, 1) avoids dividing by zero, and the fraction is capped at 1 when steps
        // overrun their estimates.
        double fraction = Math.Min((_doneSeconds + doneVirtual) / Math.Max(_totalSeconds, 1), 1.0);
        Bar.Value = fraction * 100;
        var remain = TimeSpan.FromSeconds(Math.Max(_totalSeconds - _doneSeconds - doneVirtual, 0));
        // Under five seconds left, the estimate is hidden rather than showing a near-zero time.
        EtaText.Text = remain.TotalSeconds < 5 ? "" : "Very rough time remaining: about " + FmtEta(remain);
    }

    /// <summary>
    /// Example: 65 minutes reads "1h 05m", 5.5 minutes "5 min", 40 seconds "under a minute".
    /// </summary>
    private static string FmtEta(TimeSpan t) =>
        t.TotalHours >= 1 ? $"{(int)t.TotalHours}h {t.Minutes:D2}m" :
        t.TotalMinutes >= 1 ? $"{(int)t.TotalMinutes} min" : "under a minute";

    private static string StepLabel(string step) => step switch
    {
        "validate" => "checking your game files",
        "base" => "checking the installed game",
        "export" => "reading the game's models and textures",
        "place" => "installing the content",
        MapStep => "installing the world map",
        _ => step,
    };

    // ---------------------------------------------------------------
    //   the screen's own account of the run
    // ---------------------------------------------------------------

    /// <summary>The update checks' log, beside the install.</summary>
    private const string CheckLogFileName = "update-check.log";

    private void OpenRunLog(string root)
    {
        // Each run overwrites the log, so it holds only the latest install.
        try { _runLog = new StreamWriter(Path.Combine(root, "MattekarSetup.log"), append: false) { AutoFlush = true }; }
        catch (IOException) { _runLog = null; }
        catch (UnauthorizedAccessException) { _runLog = null; }
    }

    private void Log(string line)
    {
        try { _runLog?.WriteLine(line); }
        catch (IOException) { }      // the log is best-effort: a full disk must not derail setup
        if (_opts.Auto) { Console.WriteLine(line); return; }
        // A full build writes thousands of progress lines; the screen keeps only the last few hundred.
        if (++_logLines > 500) { LogBox.Clear(); _logLines = 1; }
        LogBox.AppendText(line + "\n");
        if (LogBox.IsVisible) LogBox.ScrollToEnd();
        UpdateBar();   // catch-all between markers so the bar never looks frozen
    }

    internal void FinishRun(int rc, string? refusal = null)
    {
        Show(DoneStep);
        FrontDoorRow.Visibility = rc == 0 ? Visibility.Visible : Visibility.Collapsed;
        DoneModsLink.Visibility = rc == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Success and cancellation need no log button; every failure shows one.
        ShowLogBtn.Visibility = rc is 0 or -1 ? Visibility.Collapsed : Visibility.Visible;
        if (rc == 0)
        {
            DoneTitle.Text = "Ready to play";
            DoneText.Text =
                "Mattekar is installed. Start it from the Start menu: it opens a list of servers to " +
                "play on. A launcher (ThwargLauncher, for example) can still start it; set its game " +
                "client to this program:";
            FrontDoorBox.Text = Path.Combine(Root, "Mattekar.exe");
            DoneNote.Text = "Each time Mattekar starts it checks for a new version and asks before " +
                            "installing it. Offline, it just starts.";
        }
        else if (rc == -1)
        {
            DoneTitle.Text = "Setup stopped";
            DoneText.Text = "Setup was cancelled. Run it again any time: the work already done is " +
                            "reused, so it picks up where it left off.";
            DoneNote.Text = "";
        }
        else if (refusal != null)
        {
            DoneTitle.Text = "Setup cannot install here";
            DoneText.Text = refusal;
            DoneNote.Text = $"Nothing was downloaded. The log is MattekarSetup.log in {Root}.";
        }
        else
        {
            DoneTitle.Text = "Something went wrong";
            DoneText.Text = $"Setup did not finish (code {rc}). Running it again is safe: the work already " +
                            "done is reused.";
            DoneNote.Text = $"The log is MattekarSetup.log in {Root}. If you ask for help, share its " +
                            "last lines.";
        }
    }

    private void OnDetails(object sender, RoutedEventArgs e)
    {
        bool show = LogBox.Visibility != Visibility.Visible;
        LogBox.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        DetailsBtn.Content = show ? "Hide details" : "Show details";
        if (show) LogBox.ScrollToEnd();
    }

    /// <summary>The front-door path: what launchers get pointed at, copyable without selecting by hand.</summary>
    private void OnCopyFrontDoor(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(FrontDoorBox.Text);
            CopyBtn.Content = "Copied";
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // No clipboard to give it to (e.g. a remote session without one): fall back to selecting.
            FrontDoorBox.Focus();
            FrontDoorBox.SelectAll();
        }
    }

    private void OnShowLog(object sender, RoutedEventArgs e)
    {
        string log = Path.Combine(Root, "MattekarSetup.log");
        // /select opens explorer with the log highlighted; without a log, the root folder opens.
        string arg = File.Exists(log) ? $"/select,\"{log}\"" : $"\"{Root}\"";
        var info = new ProcessStartInfo("explorer.exe", arg) { UseShellExecute = false };
        try { Process.Start(info)?.Dispose(); }
        catch (System.ComponentModel.Win32Exception) { }
    }

    private void OnTerms(object sender, RoutedEventArgs e) => CodexDialog.TermsAndLicences().ShowOver(this);
}
