using System;
using System.Threading.Tasks;
using System.Windows;
using Ballast.Platform;

namespace Ballast.UI;

/// <summary>
/// First-run prompt: copy Ballast somewhere permanent and have it start at login, or carry
/// on from where it was opened. Its own window rather than a system alert, because a system
/// alert hard-codes its own labels.
/// </summary>
public partial class SetupWindow
{
    private bool _busy;

    public SetupChoice Choice { get; private set; }

    public SetupWindow(bool updating)
    {
        InitializeComponent();
        if (updating)
        {
            Heading.Text = "Update Ballast";
            InstallButton.Content = "Update";
            Body.Text = "This copy is newer than the one installed. Updating replaces it and keeps your settings.";
        }

        SourceInitialized += (_, _) => WindowStyling.ApplyFrame(this);

        // The copy and the shortcut aren't written yet. Closing underneath that is the point
        // at which a half-finished state would be left on disk.
        Closing += (_, e) => e.Cancel = _busy;
        Loaded += (_, _) => { Activate(); InstallButton.Focus(); };
    }

    private void OnRun(object sender, RoutedEventArgs e)
    {
        Choice = SetupChoice.RunOnce;
        Close();
    }

    /// <summary>
    /// async void as an event handler; the catch below keeps a failed install from escaping it.
    /// </summary>
    private async void OnInstall(object sender, RoutedEventArgs e)
    {
        // Set before the await so Closing is refused for the whole copy.
        _busy = true;
        InstallButton.IsEnabled = false;
        RunButton.IsEnabled = false;
        Problem.Visibility = Visibility.Collapsed;

        var label = InstallButton.Content;
        InstallButton.Content = "Installing…";

        try
        {
            // Run off the UI thread so the window keeps painting while files are copied.
            await Task.Run(Installer.Install);
            Choice = SetupChoice.Installed;
            // Cleared before Close, or the Closing handler would cancel it.
            _busy = false;
            Close();
        }
        catch (Exception ex)
        {
            // Offer to carry on without it. Locked-down machines are plausible, and a setup
            // window that only has one answer isn't a choice.
            CrashLog.Write("install", ex);
            // Cleared so the user can close the window after a failure.
            _busy = false;
            Problem.Text = "Couldn't install: " + ex.Message + " You can still run it without installing.";
            Problem.Visibility = Visibility.Visible;
            // Restores "Install" or "Update", whichever was showing.
            InstallButton.Content = label;
            InstallButton.IsEnabled = true;
            RunButton.IsEnabled = true;
        }
    }
}
