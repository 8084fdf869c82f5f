using System.Windows.Controls;
using System.Windows.Input;
using Ballast.Core;

namespace Ballast.UI;

public partial class MemoryView : UserControl
{
    public MemoryView()
    {
        InitializeComponent();
    }

    /// <summary>Puts the caret in the filter and selects what is already
    /// there, so typing replaces it rather than appending to it.</summary>
    public void FocusFilter()
    {
        Filter.Focus();
        Filter.SelectAll();
    }

    private void OnFilterKey(object sender, KeyEventArgs e)
    {
        // Escape on an empty box is left unhandled so it can still reach enclosing handlers, such
        // as closing the window.
        if (e.Key != Key.Escape || Filter.Text.Length == 0)
        {
            return;
        }
        Filter.Clear();
        // Marking it handled stops the same Escape from also acting further up once it has cleared
        // the text.
        e.Handled = true;
    }
}
