using Avalonia.Controls;

namespace SolnoLix.Views;

/// <summary>Export of the open comic to a CBZ; MainWindow's save picker gives the target file.</summary>
public partial class ExportDialog : UserControl
{
    public ExportDialog() => InitializeComponent();
}
