using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Ballast.UI;

/// <summary>
/// The one window behind the tray icon, with a tab per pane. Closing it only hides it: the
/// program lives in the tray until it is quit from there.
/// </summary>
public partial class PanelWindow : Window
{
    private readonly MonitorViewModel _monitor;

    public PanelWindow(MonitorViewModel monitor)
    {
        InitializeComponent();
        _monitor = monitor;
        DataContext = monitor;
        SourceInitialized += (_, _) => WindowStyling.ApplyFrame(this);
        PreviewKeyDown += OnKey;
        // Escape comes last, after the focused control (a filter box, a drop-down) has had its turn.
        KeyDown += OnEscape;
    }

    /// <summary>Shows the window on that pane, beside the tray.</summary>
    public void Open(Pane pane)
    {
        Tabs.SelectedIndex = (int)pane;
        if (!IsVisible)
        {
            Show();
            var area = WindowStyling.WorkAreaInDips(this);
            Left = area.Right - ActualWidth - 12;
            Top = area.Bottom - ActualHeight - 12;
        }
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    public void HideNow() => Hide();

    protected override void OnClosing(CancelEventArgs e)
    {
        e.Cancel = true;
        HideNow();
    }

    /// <summary>A pane that reads the disk or the registry does so the first time it is shown.</summary>
    private void OnPaneChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.Source != Tabs) return;
        switch ((Pane)Tabs.SelectedIndex)
        {
            case Pane.Storage: _monitor.Storage.MaybeAutoScan(); break;
            case Pane.Apps: _monitor.Apps.EnsureLoaded(); break;
            case Pane.Analyze: _monitor.Analyze.EnsureLoaded(); break;
            case Pane.Settings: _monitor.Updates.CheckIfDue(); break;
        }
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.F || Keyboard.Modifiers != ModifierKeys.Control) return;
        Open(Pane.Memory);
        // From another pane the memory view joins the visual tree only once the layout catches up.
        Tabs.UpdateLayout();
        Memory.FocusFilter();
        e.Handled = true;
    }

    private void OnEscape(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        HideNow();
        e.Handled = true;
    }
}
