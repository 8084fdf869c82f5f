using System.Windows.Controls;

namespace Ballast.UI;

/// <summary>
/// Code behind exists only because WPF insists on it.
/// </summary>
public partial class AnalyzeView : UserControl
{
    /// <summary>
    /// InitializeComponent loads the XAML markup and connects its named elements.
    /// </summary>
    public AnalyzeView() => InitializeComponent();
}
