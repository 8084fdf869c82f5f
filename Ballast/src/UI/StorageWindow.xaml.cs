/*
 * Opens the storage manager in a window of its own and reuses one already open. Each window builds
 * its own StorageManagerViewModel and detaches it from the storage pane when it closes.
 */
using System.Windows;

namespace Ballast.UI;

/// <summary>The storage manager's own window: one at a time, brought forward when asked for again.</summary>
public partial class StorageWindow : Window
{
    public StorageWindow(StorageViewModel storage)
    {
        InitializeComponent();
        var model = new StorageManagerViewModel(storage);
        DataContext = model;
        // Detaching stops the storage pane's Changed event from rebuilding a model whose window is
        // gone.
        Closed += (_, _) => model.Detach();
        SourceInitialized += (_, _) => WindowStyling.ApplyFrame(this);
    }

    public static void Open(StorageViewModel storage)
    {
        // Only a new window uses the given storage; an existing one keeps the model it was built
        // with.
        var window = Application.Current.Windows.OfType<StorageWindow>().FirstOrDefault() ?? new StorageWindow(storage);
        window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }
}
