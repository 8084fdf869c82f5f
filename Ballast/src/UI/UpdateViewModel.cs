/*
 * Drives the update controls: Check and CheckIfDue ask Updater for a release, Install downloads
 * and applies it, and Dismiss stores the release's label in Settings.AnnouncedUpdate so that
 * automatic checks pass over it. One _busy flag disables Check and Install while either task runs.
 * _release is the release on offer and backs HasRelease, ReleaseText and Notes, so every change to
 * it is followed by Raise.
 */
using System.Net.Http;
using System.Windows;
using Ballast.Core;
using Ballast.Platform;

namespace Ballast.UI;

/// <summary>Settings' Updates: asks the feed for a newer release, installs it, or puts it aside.</summary>
public sealed class UpdateViewModel : Observable
{
    private readonly MonitorViewModel _monitor;
    private UpdateRelease? _release;
    private bool _busy;
    /// <summary>
    /// Any check sets this, manual or automatic, so CheckIfDue starts at most one check per
    /// instance and none after a manual check.
    /// </summary>
    private bool _checked;
    private string _status = "";

    public UpdateViewModel(MonitorViewModel monitor)
    {
        _monitor = monitor;
        // The task is discarded, because CheckAsync turns the expected network failures into
        // StatusText itself.
        Check = new Command(() => _ = CheckAsync(announced: false), _ => !_busy);
        Install = new Command(() => _ = InstallAsync(), _ => !_busy && _release is not null);
        Dismiss = new Command(() =>
        {
            if (_release is null) return;
            // The label is saved before _release is cleared, so a later automatic check offers
            // nothing for it.
            _monitor.Settings.AnnouncedUpdate = _release.Label;
            _monitor.Preferences.Save();
            _release = null;
            Raise();
        });
    }

    public Command Check { get; }
    public Command Install { get; }
    public Command Dismiss { get; }

    public bool HasRelease => _release is not null;
    public string ReleaseText => _release is { } r ? $"Version {r.Label} is out." : "";
    public string Notes => _release?.Notes ?? "";
    public string StatusText { get => _status; private set => Set(ref _status, value); }

    /// <summary>The once-a-run look the settings pane takes when updates are checked for, skipping a release already put aside.</summary>
    public void CheckIfDue()
    {
        if (_checked || !_monitor.Settings.CheckForUpdates) return;
        _ = CheckAsync(announced: true);
    }

    private async Task CheckAsync(bool announced)
    {
        // This is set at the start rather than on success, so a failed check still counts as the
        // run's one automatic look.
        _checked = true;
        _busy = true;
        StatusText = "Checking…";
        try
        {
            var release = await Updater.CheckAsync(CancellationToken.None);
            // An automatic look stays quiet about a release the user already put aside.
            _release = announced && release is not null && release.Label == _monitor.Settings.AnnouncedUpdate ? null : release;
            // The test uses release, not _release, so a release that was put aside leaves the
            // status empty instead of claiming the newest version is installed.
            StatusText = release is null ? "You're on the newest version." : "";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException)
        {
            StatusText = "Couldn't reach the update feed.";
        }
        finally
        {
            _busy = false;
            Raise();
            // Makes WPF ask every command's CanExecute again, so Check and Install enable once
            // more now that _busy is false.
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    private async Task InstallAsync()
    {
        if (_release is not { } release) return;
        _busy = true;
        StatusText = "Downloading " + release.Label + "…";
        try
        {
            await Updater.InstallAsync(release, CancellationToken.None);
            // The new copy is already starting; this one steps aside.
            Application.Current.Shutdown();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException
                                       or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
        {
            // _release is kept, so Install stays available for another try.
            CrashLog.Write("update", ex);
            StatusText = "The update didn't install: " + ex.Message;
        }
        finally
        {
            _busy = false;
            Raise();
        }
    }
}
