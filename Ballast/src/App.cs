using System.Diagnostics;
using System.Windows;
using Ballast.Core;
using Ballast.Platform;
using Ballast.UI;

namespace Ballast;

/// <summary>
/// The program's start: the Ctrl+C helper, a diagnostic run, or the tray program itself with its
/// panel, its heads-up card and its icon.
/// </summary>
public sealed class App : Application
{
    private const string DiagnoseFlag = "--diagnose";

    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Contains(ConsoleInterrupt.Flag)) return ConsoleInterrupt.RunHelper(args);

        var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        AppDomain.CurrentDomain.UnhandledException += (_, e) => { if (e.ExceptionObject is Exception ex) CrashLog.Write("fatal", ex); };
        TaskScheduler.UnobservedTaskException += (_, e) => { CrashLog.Write("task", e.Exception); e.SetObserved(); };
        app.DispatcherUnhandledException += (_, e) => { CrashLog.Write("ui", e.Exception); e.Handled = true; };

        var diagnose = Array.IndexOf(args, DiagnoseFlag);
        if (diagnose >= 0)
        {
            var mode = diagnose + 1 < args.Length ? args[diagnose + 1] : "";
            app.Startup += async (_, _) => app.Shutdown(await Diagnostics.RunAsync(mode, app));
            return app.Run();
        }

        if (Environment.ProcessPath is { } self) SelfReplace.CleanUp(self);
        var firstRun = !File.Exists(SettingsViewModel.SettingsPath);
        var settings = Settings.Load(SettingsViewModel.SettingsPath);

        if (!Installer.IsRunningInstalled && (firstRun || IsNewerThanInstalled()))
        {
            var setup = new SetupWindow(updating: !firstRun);
            setup.ShowDialog();
            settings.Save(SettingsViewModel.SettingsPath);
            if (setup.Choice == SetupChoice.Installed)
            {
                // The installed copy carries on from its own folder; this one steps aside.
                Process.Start(new ProcessStartInfo(Installer.ExePath) { UseShellExecute = false })?.Dispose();
                return 0;
            }
        }

        var monitor = new MonitorViewModel(settings);
        var panel = new PanelWindow(monitor);
        var headsUp = new HeadsUpWindow(monitor);
        using var tray = new TrayIcon(monitor);

        monitor.IsHeadsUpVisible = () => headsUp.IsAlertVisible;
        monitor.HeadsUpRequested += decision =>
        {
            if (decision == HeadsUpDecision.Present) headsUp.Present();
            else if (decision == HeadsUpDecision.Recover) headsUp.Recover();
        };
        monitor.OpenPaneRequested += panel.Open;
        headsUp.OpenRequested += panel.Open;
        monitor.Sampled += tray.Update;
        monitor.TrayChanged += tray.Update;

        monitor.Start();
        monitor.Storage.MaybeAutoScan();
        return app.Run();
    }

    /// <summary>This copy runs from elsewhere and is newer than the one installed.</summary>
    private static bool IsNewerThanInstalled()
    {
        if (!File.Exists(Installer.ExePath)) return false;
        var installed = UpdateFeed.ParseVersion(FileVersionInfo.GetVersionInfo(Installer.ExePath).FileVersion);
        return installed is not null && UpdateFeed.IsNewer(Updater.Current, installed);
    }
}
