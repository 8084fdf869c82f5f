using System.Windows.Controls;

namespace Ballast.UI;

/// <summary>The settings pane; everything it shows is bound to the <see cref="SettingsViewModel"/>.</summary>
public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();
}
