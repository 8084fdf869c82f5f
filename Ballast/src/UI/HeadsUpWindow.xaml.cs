using Ballast.Core;
using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Ballast.UI;

/// <summary>
/// The small card that sits on the desktop until the user deals with it.
/// </summary>
/// <remarks>
/// Deliberately not a toast: a toast's lifetime is Windows' decision, while this
/// window stays until the machine has recovered or the user has acted or
/// dismissed it. It parks in the bottom-right corner of the work area.
/// </remarks>
public partial class HeadsUpWindow : Window
{
    private readonly HeadsUpViewModel _model = new();
    private readonly MonitorViewModel _monitor;
    private readonly DispatcherTimer _autoClose = new();

    public HeadsUpWindow(MonitorViewModel monitor)
    {
        InitializeComponent();
        _monitor = monitor;
        DataContext = _model;

        SourceInitialized += (_, _) => WindowStyling.Apply(this, true);

        // Its height changes as suggestions come and go and the detail line
        // wraps, so keep it anchored to the corner while it is on screen.
        SizeChanged += (_, _) => { if (IsVisible) Place(); };

        // The timer stops itself first so one tick closes once; an automatic close is not a
        // dismissal, so the monitor is not told.
        _autoClose.Tick += (_, _) => { _autoClose.Stop(); Close(dismissed: false); };

        // Keep the card's advice in step with the monitor while it is warning.
        _monitor.Sampled += () =>
        {
            // Only an alert card refreshes; a recovered card keeps its "chill" text and empty
            // suggestions until it closes.
            if (IsVisible && _model.IsAlert) _model.Refresh(_monitor);
        };
    }

    /// <summary>
    /// Whether the card is on screen and still warning; a card that has gone
    /// back to saying memory is fine doesn't count.
    /// </summary>
    public bool IsAlertVisible => IsVisible && _model.IsAlert;

    /// <summary>Asks the owner to open a pane.</summary>
    public event Action<Pane>? OpenRequested;

    /// <summary>
    /// Shows the alert and keeps it there until the user acts or dismisses.
    /// </summary>
    public void Present()
    {
        // Stops any pending auto-close from Recover or ShowFor, so a renewed alert stays until the
        // user acts.
        _autoClose.Stop();
        _model.IsAlert = true;
        _model.Refresh(_monitor);
        Appear();
    }

    /// <summary>
    /// The condition has cleared: say so, drop the suggestions, and close after
    /// a short hold.
    /// </summary>
    public void Recover()
    {
        // A hidden card is left hidden rather than being shown just to say all is well.
        if (!IsVisible) return;

        _model.IsAlert = false;
        _model.Headline = "Memory's chill again";
        _model.Detail = "Pressure eased off. Ballast is going back to lurking.";
        _model.Suggestions = Array.Empty<Suggestion>();

        // The card closes four seconds after recovery unless Present is called first.
        _autoClose.Interval = TimeSpan.FromSeconds(4);
        _autoClose.Start();
    }

    /// <summary>Shows for a fixed time without changing the condition state.</summary>
    public void ShowFor(TimeSpan duration)
    {
        Present();
        // Present has already stopped the timer, so the interval set here takes effect on this
        // start.
        _autoClose.Interval = duration;
        _autoClose.Start();
    }

    private void Appear()
    {
        if (!IsVisible)
        {
            // Begins transparent only when the fade-in below will run; otherwise it would stay
            // invisible.
            Opacity = SystemParameters.ClientAreaAnimation ? 0 : 1;
            Show();
        }

        // Placed after Show because SizeToContent settles during the first
        // layout pass; positioning against ActualHeight before that is a card
        // centred by width and slightly below the bottom edge by height.
        Place();

        if (SystemParameters.ClientAreaAnimation)
        {
            BeginAnimation(OpacityProperty, new DoubleAnimation(
                1, TimeSpan.FromMilliseconds(180))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        }
    }

    private void Place()
    {
        // Bottom-right corner of the work area, just inside the edge.
        var area = WindowStyling.WorkAreaInDips(this);
        // The 12 DIP margin keeps the card just inside the work area's bottom-right corner.
        Left = area.Right - ActualWidth - 12;
        Top = area.Bottom - ActualHeight - 12;
    }

    /// <summary>
    /// Hides the card. <paramref name="dismissed"/> marks the user taking it
    /// away, which the monitor is told about.
    /// </summary>
    public void Close(bool dismissed)
    {
        _autoClose.Stop();
        // Closing an unseen card never counts as a dismissal.
        if (!IsVisible) return;

        if (dismissed)
        {
            // Let the monitor remember the window is closed; otherwise the next
            // scan re-raises the same condition against the user's choice.
            _monitor.HeadsUpDismissed();
        }

        // Clears the fade animation so its held value doesn't override Opacity the next time the
        // card appears.
        BeginAnimation(OpacityProperty, null);
        Hide();
    }

    private void OnDismiss(object sender, RoutedEventArgs e) => Close(dismissed: true);

    private void OnOpen(object sender, RoutedEventArgs e)
    {
        Close(dismissed: true);
        // Closed before the request is raised, so opening a pane also counts as dismissing the
        // warning.
        OpenRequested?.Invoke(Pane.Memory);
    }

    private void OnStorage(object sender, RoutedEventArgs e)
    {
        Close(dismissed: true);
        OpenRequested?.Invoke(Pane.Storage);
    }

    private void OnSnooze(object sender, RoutedEventArgs e)
    {
        // Snoozes before closing so the monitor has the snooze when it hears of the dismissal.
        _monitor.Snooze(TimeSpan.FromHours(1));
        Close(dismissed: true);
    }
}
