/*
 * Loads the apps view's XAML-defined content and nothing else.
 */
using System.Windows.Controls;
using Ballast.Core;

namespace Ballast.UI;

public partial class AppsView : UserControl
{
    public AppsView()
    {
        InitializeComponent();
    }
}
