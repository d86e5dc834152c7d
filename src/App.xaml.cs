using System.Windows;

namespace ACSetupWizard;

/// <summary>The start: reads the command line and hands it to the job it names.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        StartOptions options;
        try { options = StartOptions.Parse(e.Args); }
        catch (ArgumentException error)
        {
            Console.Error.WriteLine("[wizard] " + error.Message);
            Shutdown(2);
            return;
        }

        // The jobs below end the program themselves with their exit code.
        if (options.Uninstall || options.CheckUpdate || options.ApplyUpdate != null || options.Auto)
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
        if (options.Uninstall) UninstallCommand.Run(options);
        else if (options.CheckUpdate || options.ApplyUpdate != null) new MainWindow(options).RunCheckUpdate();
        else if (options.Auto) new MainWindow(options).RunAuto();
        else new MainWindow(options).Show();
    }
}
