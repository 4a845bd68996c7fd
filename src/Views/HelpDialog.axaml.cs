/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace SolnoLix.Views;

public partial class HelpDialog : UserControl
{
    public HelpDialog() => InitializeComponent();
}
